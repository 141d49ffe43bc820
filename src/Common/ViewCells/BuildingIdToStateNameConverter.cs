/*
 * Resolves a building objectId bound in XAML to the name of its state using three lookups:
 * building by objectId, then area through the building's AreaId, then state through the area's
 * StateId. It works one way only and is its own markup extension.
 */
using fenravio.Models.Remote;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;


namespace fenravio.Common.ViewCells
{
    public class BuildingIdToStateNameConverter : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, System.Type targetType, object parameter, 
          System.Globalization.CultureInfo culture)
        {
            // A null value throws at ToString; a break anywhere in the building, area or state
            // chain returns an empty string.
            var building = BuildingModel.BuildingList.FirstOrDefault(x => x.objectId == value.ToString());
            if (building != null)
            {
                var area = AreaModel.AreaList.FirstOrDefault(x => x.objectId == building.AreaId);
                if (area != null)
                {
                    var state = StateModel.StateList.FirstOrDefault(x => x.objectId == area.StateId);
                    if (state != null)
                    {
                        return state.StateName;
                    }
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
