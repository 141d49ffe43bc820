using System.Linq.Expressions;
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
	/// <summary>
	/// Class ExtendedButton.
	/// </summary>
	public class ExtendedButton : Button
	{
		/// <summary>
		/// The vertical content alignment property
		/// </summary>
		public static readonly BindableProperty VerticalContentAlignmentProperty = BindableProperty.Create<ExtendedButton, TextAlignment>(
			p => p.VerticalContentAlignment, TextAlignment.Center);

		/// <summary>
		/// The horizontal content alignment property
		/// </summary>
		public static readonly BindableProperty HorizontalContentAlignmentProperty = BindableProperty.Create<ExtendedButton, TextAlignment>(
			p => p.HorizontalContentAlignment, TextAlignment.Center);

		/// <summary>
		/// Gets or sets the vertical content alignment.
		/// </summary>
		/// <value>The vertical content alignment.</value>
		public TextAlignment VerticalContentAlignment
		{
			// Reads through the typed GetValue extension, so the stored value must be a
			// TextAlignment.
			get { return this.GetValue<TextAlignment>(VerticalContentAlignmentProperty); }
			set { SetValue(VerticalContentAlignmentProperty, value); }
		}

		/// <summary>
		/// Gets or sets the horizontal content alignment.
		/// </summary>
		/// <value>The horizontal content alignment.</value>
		public TextAlignment HorizontalContentAlignment
		{
			get { return this.GetValue<TextAlignment>(HorizontalContentAlignmentProperty); }
			set { SetValue(HorizontalContentAlignmentProperty, value); }
		}
	}
}
