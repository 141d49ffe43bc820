using Xamarin.Forms;

namespace fenravio.Location
{
    /// <summary>
    /// The app's button used in the XAML pages; everything it shows is a plain Button property.
    /// </summary>
    public class CustomButton : Button
    {
    }
}
