/*
 * Defines a Xamarin.Forms view cell whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace fenravio.Common.ViewCells {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LocationSelectionCell : ViewCell {
		public LocationSelectionCell() {
			// Builds the child views declared in the XAML for this cell.
			InitializeComponent();
		}
	}
}
