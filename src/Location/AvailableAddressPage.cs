using System;
using fenravio.Common.Utilities;
using Xamarin.Forms;

namespace fenravio.Location
{
    /// <summary>
    /// Shown when the signed-in user has saved addresses to choose from: one button leads to the
    /// list of saved addresses (ViewAllLocationsPage), the other to adding a new address
    /// (EditAddressPage). Back is swallowed, so one of the two must be chosen.
    /// </summary>
    public class AvailableAddressPage : ContentPage
    {
        private readonly Button _savedAddressesButton;
        private readonly Button _newAddressButton;

        public AvailableAddressPage()
        {
            BackgroundColor = Color.White;

            _savedAddressesButton = new Button { Text = "SELECT A SAVED ADDRESS" };
            _savedAddressesButton.Clicked += SavedAddressesButtonClicked;

            _newAddressButton = new Button { Text = "ADD A NEW ADDRESS" };
            _newAddressButton.Clicked += NewAddressButtonClicked;

            Content = new StackLayout
            {
                Padding = new Thickness(MyDevice.GetScaledSize(40)),
                Spacing = MyDevice.GetScaledSize(20),
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label
                    {
                        Text = "WHERE SHOULD WE DELIVER?",
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Color.FromHex("#005B46"),
                        HorizontalTextAlignment = TextAlignment.Center
                    },
                    _savedAddressesButton,
                    _newAddressButton
                }
            };
        }

        private void SavedAddressesButtonClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new ViewAllLocationsPage();
        }

        private void NewAddressButtonClicked(object sender, EventArgs e)
        {
            Application.Current.MainPage = new EditAddressPage(false);
        }

        protected override bool OnBackButtonPressed()
        {
            return true;
        }
    }
}
