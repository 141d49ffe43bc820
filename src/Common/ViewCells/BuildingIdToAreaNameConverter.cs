/*
 * Turns a building objectId bound in XAML into the name of that building's area by going from
 * BuildingModel.BuildingList to AreaModel.AreaList through the building's AreaId. It converts one
 * way only and returns itself as its markup extension.
 */
using fenravio.Models.Remote;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;


namespace fenravio.Common.ViewCells
{
    public class BuildingIdToAreaNameConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, System.Type targetType, object parameter, 
          System.Globalization.CultureInfo culture)
        {
            // value is matched against objectId through ToString, so a null value throws; a
            // missing building and a missing area both give an empty string.
            var building = BuildingModel.BuildingList.FirstOrDefault(x => x.objectId == value.ToString());
            if (building != null)
            {
                var area = AreaModel.AreaList.FirstOrDefault(x => x.objectId == building.AreaId);
                if (area != null)
                {
                    return area.AreaName;
                }
            }

            return string.Empty;
           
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
