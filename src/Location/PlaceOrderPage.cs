/*
 * Lets the user choose a branch serving the given address before ordering. The constructor loads
 * the branches for the address's building and preselects the first one. The button handler first
 * requires a selection, then records the branch on the user and makes the address active. It then
 * resets product-branch info and the cart, and opens the categories page. The hardware back button
 * is swallowed, so leaving goes through the back image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Connectivity;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using fenravio.Common;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;

namespace fenravio.Location
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlaceOrderPage : ContentPage
    {
        public AddressClass AddressClass { get; set; }
        public List<Branch> BranchClasses { get; set; } 

		public PlaceOrderPage (AddressClass addressClass)
		{
		    AddressClass = addressClass;
		    BranchClasses = BranchHelper.GetServingBranches(AddressClass.BuildingId);
			InitializeComponent ();

		    BindingContext = this;

            BranchPicker.ItemsSource = BranchClasses;
		    // With no serving branches the selection stays null, so clicking shows the
		    // select-branch alert and stops.
		    BranchPicker.SelectedItem = BranchClasses.Any() ? BranchClasses[0] : null;
		}


        private async void PlaceOrderBtn_Clicked(object sender, EventArgs e)
        {
            if (BranchPicker.SelectedItem == null)
            {
                var selectBranchAlert = AlertModel.GetAlert(AlertType.Select_Branch_Alert);
                await DisplayAlert(selectBranchAlert.Title, selectBranchAlert.Message, selectBranchAlert.OkText);
                return;
            }


            var branch = (BranchPicker.SelectedItem as Branch);
            if (branch != null)
                UserClassFunctions.AddActiveBranchToUser(branch.ID);

            AddressClassFunctions.MakeActive(AddressClass);

            ProductBranchInfoModel.PopulateProductBranchInfoDictionary(null);

            Cart.Initialize();

            MyDevice.rootPage.LoadCategoriesPage();
        }

      
        

        private void BackImage_Tapped(object sender, EventArgs e)
        {
            Application.Current.MainPage = new AvailableAddressPage();
        }

        private void StatePicker_OnSelectedIndexChanged(object sender, EventArgs e)
        {

        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press.
            return true;
        }

    }


}
