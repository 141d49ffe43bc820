/*
 * Adds a BarColor to the stock ProgressBar, held in a bindable property so bindings and styles can
 * set it.
 */
using Xamarin.Forms;

namespace fenravio
{
    public class ColorProgressBar : ProgressBar
    {
        public static BindableProperty BarColorProperty = BindableProperty.Create<ColorProgressBar, Color>(p => p.BarColor, default(Color));
        public Color BarColor
        {
            get { return (Color)GetValue(BarColorProperty); }
            set { SetValue(BarColorProperty, value); }
        }
    }
}
