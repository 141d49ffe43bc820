/*
 * Formats a bound price for display and is written so that XAML can use it as a markup extension
 * without a resource entry. It converts in one direction only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Stamp
{
    /// <summary>
    /// Shows a price as "AED 0.00". Used in XAML as {stamp:ProductPriceConverter}.
    /// </summary>
    public class ProductPriceConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null price shows as empty text.
            if (value == null)
                return "";

            // For example, 12.5 becomes "AED 12.50".
            return string.Format("AED {0:0.00}", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // Returning itself lets XAML use the markup extension directly as the converter.
            return this;
        }
    }
}
