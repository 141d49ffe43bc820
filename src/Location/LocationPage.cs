using fenravio.Models.Local;

namespace fenravio.Location
{
    /// <summary>
    /// Told of the outlet chosen in SelectLocationPickerPage; nothing reads it.
    /// </summary>
    public static class LocationPage
    {
        public static void DoSelectLocationPicker(OutletClass outlet)
        {
        }
    }
}
