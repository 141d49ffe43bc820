/*
 * Resolves a building objectId bound in XAML to that building's name through
 * BuildingModel.BuildingList, one way only, and supplies itself when used as a markup extension.
 */
using fenravio.Models.Remote;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;


namespace fenravio.Common.ViewCells
{
    public class BuildingIdToBuildingNameConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, System.Type targetType, object parameter, 
          System.Globalization.CultureInfo culture)
        {
            // value is compared through ToString, so a null value throws; an unmatched ID yields
            // an empty string rather than null.
            var building = BuildingModel.BuildingList.FirstOrDefault(x => x.objectId == value.ToString());
            if (building != null)
            {
                return building.BuildingName;
            }
            else
            {
                return string.Empty;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException("Only one way bindings are supported with this converter");
        }

        public object ProvideValue(System.IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
