/*
 * Backs a list cell whose layout comes from its build-time-compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Location
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectBranchCell : ViewCell
    {
        public SelectBranchCell()
        {
            // Builds the cell's views from that markup.
            InitializeComponent();
        }
    }
}
