/*
 * Maps a branch ID bound in XAML to a caption naming its delivery branch by looking the ID up in
 * BranchHelper.BranchList. It converts one way only and supplies itself when used as a markup
 * extension.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using fenravio.Common.Utilities;

namespace fenravio.Common.ViewCells
{
    public class BranchIdToBranchNameConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            // The unboxing cast needs a boxed int, so null or any other type throws before the
            // lookup; an unmatched ID falls through to an empty string.
            Branch branch = BranchHelper.BranchList.FirstOrDefault(x => x.ID == (int)value);

            if (branch != null)
            {
                return "(Delivery Branch: " + branch.Name + ")";
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Only one way bindings are supported with this converter");
        }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
