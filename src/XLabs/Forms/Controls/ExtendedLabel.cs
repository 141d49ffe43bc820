// Stand-in for the XLabs.Forms package: ExtendedLabel, a Label that can be underlined.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
	/// <summary>
	/// Class ExtendedLabel.
	/// </summary>
	public class ExtendedLabel : Label
	{
		/// <summary>
		/// The is underline property
		/// </summary>
		public static readonly BindableProperty IsUnderlineProperty = BindableProperty.Create(
			nameof(IsUnderline), typeof(bool), typeof(ExtendedLabel), false,
			propertyChanged: (bindable, oldValue, newValue) =>
				((ExtendedLabel)bindable).TextDecorations = (bool)newValue ? TextDecorations.Underline : TextDecorations.None);

		/// <summary>
		/// Gets or sets whether the text is underlined.
		/// </summary>
		public bool IsUnderline
		{
			get { return (bool)GetValue(IsUnderlineProperty); }
			set { SetValue(IsUnderlineProperty, value); }
		}
	}
}
