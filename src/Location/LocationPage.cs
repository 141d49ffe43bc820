using fenravio.Models.Local;

namespace fenravio.Location
{
    /// <summary>
    /// Keeps the outlet chosen in SelectLocationPickerPage.
    /// </summary>
    public static class LocationPage
    {
        public static OutletClass SelectedOutlet { get; private set; }

        public static void DoSelectLocationPicker(OutletClass outlet)
        {
            SelectedOutlet = outlet;
        }
    }
}
