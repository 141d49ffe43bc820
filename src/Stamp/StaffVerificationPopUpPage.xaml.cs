/*
 * Asks staff for a PIN before stamps are recorded. The constructor stores the stamp data and
 * builds the summary label. A correct PIN in EnterButton_Clicked saves the new count through
 * UserStampModel, then opens the congratulations popup with the same values. A wrong PIN or a
 * failed save lets the button be tapped again.
 */
using System;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Stamp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StaffVerificationPopUpPage : PopupPage, IDisposable
    {
        private UserStampClass _userStamp;
        private int _stampCounter;
        private bool _shouldGetReward;

        public StampClass Stamp { get; set; }

        public StaffVerificationPopUpPage(StampClass stamp, UserStampClass userStamp, int stampCounter, bool shouldGetReward)
        {
            Stamp = stamp;
            _userStamp = userStamp;
            _stampCounter = stampCounter;
            _shouldGetReward = shouldGetReward;
            BindingContext = this;
            InitializeComponent();

            // Example: a counter of 3 with a reward gives "+3 Stamps +Discount Item", while a
            // counter of 0 with a reward gives " +Discount Item" with its leading space.
            if (_stampCounter != 0)
            {
                InfoLabel.Text = "+" + stampCounter.ToString() + " Stamps";
            }
            else
            {
                InfoLabel.Text = "";
            }

            if (shouldGetReward)
            {
                InfoLabel.Text += " +Discount Item";
            }
        }

        private async void Handle_BackgroundClicked(object sender, EventArgs e)
        {
            // The popup closes only while the keyboard is hidden, so tapping outside during PIN
            // entry does not dismiss it.
            if (DependencyService.Get<INativeMethods>().IsKeyboardHidden())
            {
                await PopupNavigation.Instance.PopAsync(true);
            }
        }

        protected override void OnDisappearing()
        {
            // Dispose runs on every disappearance, leaving this instance with no content or
            // binding context.
            Dispose();
            base.OnDisappearing();
        }

        public void Dispose()
        {
            BindingContext = null;
            Content = null;
        }

        private async void EnterButton_Clicked(object sender, EventArgs e)
        {
            // The handler unhooks itself so repeated taps during the awaits cannot start a second
            // save, and every failure path hooks it back.
            EnterButtonTapGestureRecognizer.Tapped -= EnterButton_Clicked;

            if (PinField1.Text != SettingsModel.StampPin)
            {
                AlertClass alert = AlertModel.GetAlert(AlertType.Stamp_WrongPin);
                await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);
                EnterButtonTapGestureRecognizer.Tapped += EnterButton_Clicked;
                return;
            }

            // Claiming the reward saves a count of 0; otherwise the stamps are added, for example
            // 4 + 2 = 6.
            int newCount = 0;
            if (!_shouldGetReward)
            {
                newCount = _userStamp.Count + _stampCounter;
            }

            if (await UserStampModel.AddUserStamp(_userStamp.StampId, newCount))
            {
                // A card stamped for the first time holds a stand-in record, which the saved count
                // does not reach otherwise.
                _userStamp.Count = newCount;
                CongratsStampAddPopUpPage congratsPage = new CongratsStampAddPopUpPage(Stamp, _userStamp, _stampCounter, _shouldGetReward);
                await PopupNavigation.Instance.PushAsync(congratsPage, true);
            }
            else
            {
                // A failed save keeps the old local count and allows another attempt.
                EnterButtonTapGestureRecognizer.Tapped += EnterButton_Clicked;
            }
        }
    }
}
