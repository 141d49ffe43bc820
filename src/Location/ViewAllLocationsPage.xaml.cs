/*
 * Lists the stored addresses and moves on by replacing the app's main page: tapping an address
 * opens an order page for it, and the other tap target opens the available-address page.
 */
using System;
using fenravio.Common;
using fenravio.Models.Local;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Location
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ViewAllLocationsPage : ContentPage
    {
        public System.Collections.Generic.List<AddressClass> AddressList { get; set; }
        public ViewAllLocationsPage()
        {
            // Filled before binding because the property raises no change notification, so a later
            // assignment wouldn't reach the view.
            this.AddressList = AddressClassFunctions.GetAllAddresses();      
            InitializeComponent();
            BindingContext = this;

        }
       
        void TapGestureRecognizer_OnTapped(object sender, EventArgs e)
        {
            Application.Current.MainPage = new AvailableAddressPage();
        }

        private void AddressListView_OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Reads the list's current selection; a null selection does nothing.
            var item = (AddressListView.SelectedItem as AddressClass);
            if (item != null)
            {
                Application.Current.MainPage = new PlaceOrderPage(item);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the back press as handled, so it doesn't leave this page.
            return true;
        }
    }

}
