/*
 * Shows one stamp and the user's record for it, loads the stamp's image when the binding context
 * changes, and its two buttons open a staff-verification or an add-to-cart popup with both
 * records. Closing by background tap or back button increments the stamp's ChangeTriggerCounter,
 * and leaving the page clears its image, binding context and content.
 */
using Rg.Plugins.Popup.Services;
using fenravio.Common.Utilities;
using fenravio.Common;
using fenravio.Common.CustomRenderers;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Xamarin.Forms;
using PCLStorage;

namespace fenravio.Stamp
{
    using System;
    using Rg.Plugins.Popup.Pages;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DiscountItemPopUpPage : PopupPage, IDisposable
    {
        public StampClass StampClass { get; set; }
        public UserStampClass UserStampClass { get; set; }

        public DiscountItemPopUpPage (StampClass stampClass, UserStampClass userStampClass)
		{
            StampClass = stampClass;
            UserStampClass = userStampClass;
            InitializeComponent ();

            // Binding to the page itself lets the XAML read the StampClass and UserStampClass
            // properties.
            BindingContext = this;
		}

        private void OnBindingContextChanged(object sender, EventArgs e)
        {
            SetImageSource();
        }

        private void SetImageSource()
        {
            // A null stamp leaves the image unset.
            if (StampClass == null)
            {
                return;
            }

            // For ImageId 42 this gives "42.jpg", looked for under LocalStorage/SavedImages, with
            // a dot-separated brand-folder path as the fallback.
            string savedImageName = StampClass.ImageId + ".jpg";
            string destPath = PCLStorage.FileSystem.Current.LocalStorage.Path + "/SavedImages/" + savedImageName;
            string backupPath = MyDevice.BrandFolderName + ".SavedImages." + savedImageName;

            ImageModel.SetImageSource(ImageView, savedImageName, destPath, backupPath);
        }

        protected override void OnDisappearing()
        {
            Dispose();

            base.OnDisappearing();
        }

        public void Dispose()
        {
            ImageView.Source = null;
            BindingContext = null;
            Content = null;
        }


        private async void InStoreButton_Clicked(object sender, EventArgs e)
        {
            var popUp = new StaffVerificationPopUpPage(StampClass, UserStampClass, 0, true);

            await PopupNavigation.Instance.PushAsync(popUp, true);
        }

        private async void AddToMyCardButton_Clicked(object sender, EventArgs e)
        {
            var popUp = new AddToCartPopUpPage(StampClass, UserStampClass);

            await PopupNavigation.Instance.PushAsync(popUp, true);
        }

        protected override bool OnBackgroundClicked()
        {
            StampClass.ChangeTriggerCounter++;

            return base.OnBackgroundClicked();
        }

        protected override bool OnBackButtonPressed()
        {
            StampClass.ChangeTriggerCounter++;

            // The popup closes itself, and returning true marks the back press as handled.
            PopupNavigation.Instance.PopAsync(true);

            return true;
        }

    }
}
