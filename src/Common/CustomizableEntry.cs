using Xamarin.Forms;

namespace fenravio.Common
{
    /// <summary>
    /// An Entry with a left text inset and optional vertical centring of its text; the phone
    /// renderers applied both, so here they are only kept as bindable values.
    /// </summary>
    public class CustomizableEntry : Entry
    {
        public static readonly BindableProperty LeftPaddingProperty =
            BindableProperty.Create("LeftPadding", typeof(double), typeof(CustomizableEntry), 0.0);

        public double LeftPadding
        {
            get { return (double)GetValue(LeftPaddingProperty); }
            set { SetValue(LeftPaddingProperty, value); }
        }

        public static readonly BindableProperty ShouldCenterVerticallyProperty =
            BindableProperty.Create("ShouldCenterVertically", typeof(bool), typeof(CustomizableEntry), false,
                propertyChanged: (bindable, oldvalue, newvalue) =>
                    ((CustomizableEntry)bindable).VerticalTextAlignment = (bool)newvalue ? TextAlignment.Center : TextAlignment.Start);

        public bool ShouldCenterVertically
        {
            get { return (bool)GetValue(ShouldCenterVerticallyProperty); }
            set { SetValue(ShouldCenterVerticallyProperty, value); }
        }
    }
}
