using Xamarin.Forms;

namespace XLabs.Forms
{
	/// <summary>
	/// Class BindableObjectExtensions.
	/// </summary>
	public static class BindableObjectExtensions
	{
		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="bindableObject">The bindable object.</param>
		/// <param name="property">The property.</param>
		/// <returns>T.</returns>
		public static T GetValue<T>(this BindableObject bindableObject, BindableProperty property)
		{
			// The cast throws if the stored value is not of type T; it does not convert.
			return (T) bindableObject.GetValue(property);
		}
	}
}
