/*
 * An AbsoluteLayout that stores border settings as bindable properties and lays its children out
 * inside the stroke, so child positions are measured from the inner edge of the border. Of these
 * settings, only StrokeThickness is read by the layout code here.
 */
using Xamarin.Forms;

namespace fenravio.Common
{
	public class BorderAbsoluteLayout : AbsoluteLayout
	{
		/// <summary>
		/// Each property here defaults to two-way binding, so a value set on the layout flows back
		/// to a bound source; corner radius starts at zero.
		/// </summary>
		public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create<BorderAbsoluteLayout, double>(p => p.CornerRadius, 0.0, BindingMode.TwoWay, null, null, null, null, null);

		public double CornerRadius
		{
			set { SetValue(CornerRadiusProperty, value); }
			get { return (double)GetValue(CornerRadiusProperty); }
		}

		public static readonly BindableProperty StrokeProperty = BindableProperty.Create<BorderAbsoluteLayout, Color>(p => p.Stroke, Color.Transparent, BindingMode.TwoWay, null, null, null, null, null);

		public Color Stroke
		{
			set { SetValue(StrokeProperty, value); }
			get { return (Color)GetValue(StrokeProperty); }
		}

		/// <summary>
		/// The default Thickness is zero on every side, which leaves the children's area unchanged.
		/// </summary>
		public static readonly BindableProperty StrokeThicknessProperty = BindableProperty.Create<BorderAbsoluteLayout, Thickness>(p => p.StrokeThickness, default(Thickness), BindingMode.TwoWay, null, null, null, null, null);

		public Thickness StrokeThickness
		{
			set { SetValue(StrokeThicknessProperty, value); }
			get { return (Thickness)GetValue(StrokeThicknessProperty); }
		}

		public static readonly BindableProperty IsClippedToBorderProperty = BindableProperty.Create<BorderAbsoluteLayout, bool>(p => p.IsClippedToBorder, false, BindingMode.TwoWay, null, null, null, null, null);

		public bool IsClippedToBorder
		{
			set { SetValue(IsClippedToBorderProperty, value); }
			get { return (bool)GetValue(IsClippedToBorderProperty); }
		}

		public static readonly BindableProperty ShouldBlockInputProperty = BindableProperty.Create<BorderAbsoluteLayout, bool>(p => p.ShouldBlockInput, false, BindingMode.TwoWay, null, null, null, null, null);

		public bool ShouldBlockInput
		{
			get { return (bool)GetValue(ShouldBlockInputProperty); }
			set { SetValue(ShouldBlockInputProperty, value); }
		}

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			// Shift the origin by the left and top stroke, then shrink the size by both sides:
			// with x 0, width 100, Left 2 and Right 3, children get x 2 and width 95.
			x += StrokeThickness.Left;
			y += StrokeThickness.Top;
			width -= StrokeThickness.HorizontalThickness;
			height -= StrokeThickness.VerticalThickness;

			// The base AbsoluteLayout then places children within this inset rectangle.
			base.LayoutChildren(x, y, width, height);
		}
	}
}
