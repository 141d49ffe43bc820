/*
 * Shows the branches from BranchHelper as a tappable list; a tap stores the chosen branch on the
 * user, resets branch product info and the cart, then opens the categories page.
 */
using System.Collections.Generic;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Common.Objects;

using Xamarin.Forms;
using fenravio.Models.Remote;
using Xamarin.Forms.Xaml;
using fenravio.Common.CustomRenderers;

namespace fenravio.Location
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectBranchPage : ContentPage
    {
        public List<Branch> BranchList { get; set; }

        public SelectBranchPage()
        {
            // Filled before InitializeComponent so the XAML bindings find the list on first load.
            BranchList = BranchHelper.BranchList;

            InitializeComponent();
            BindingContext = this;
        }
        
        private void ListView_OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            Branch branch = ListView.SelectedItem as Branch;
            // Clearing the selection lets the same row be tapped again.
            ListView.SelectedItem = null;
            if (branch != null)
            {
                UserClassFunctions.AddActiveBranchToUser(branch.ID);
            }

            // Runs even when no branch was read.
            ProductBranchInfoModel.PopulateProductBranchInfoDictionary(null);
            Cart.Initialize();

            MyDevice.rootPage.LoadCategoriesPage();
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true swallows the hardware back press, so the page stays open.
            return true;
        }
    }
}
