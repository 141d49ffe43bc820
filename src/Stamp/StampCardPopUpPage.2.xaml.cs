using fenravio.Common.Utilities;
using FFImageLoading.Forms;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Stamp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StampCardPopUpPage : PopupPage, IDisposable
    {
        /// <summary>
        /// Called once per close with the count chosen, before the popup is popped. It may stay
        /// null, in which case the count is dropped.
        /// </summary>
        public Action<int> SelectionOfStamps;
        /// <summary>
        /// Static, so every instance shares it. A popup built while it is 1 opens with the discount
        /// prompt already shown.
        /// </summary>
        public static int PressedIncluded = 0;
        int stampchosen = 0;

        public StampCardPopUpPage()
        {
            // InitializeComponent runs afterwards and sets Animation from the XAML, which replaces
            // this one.
            ScaleAnimation animation = new ScaleAnimation();
            animation.PositionIn = MoveAnimationOptions.Center;
            animation.ScaleIn = 1.0;
            animation.ScaleOut = 0.7;
            animation.DurationIn = 500;
            animation.EasingIn = Easing.Linear;
            this.Animation = animation;

            InitializeComponent();
            if (PressedIncluded == 0)
            {
                Underline.IsVisible = false;
                MoreStampsLabel.IsVisible = false;

            }
            else
            {
                Underline.IsVisible = true;
                MoreStampsLabel.IsVisible = true;
                // Does the same as Checkbox_OnTapped, so a popup built after the checkbox was
                // pressed matches the tapped state.
                Stampcardpopup.Children.Remove(ImageView);
            }
        }

        void ImageStampCard_OnTapped(object sender, EventArgs e)
        {
            CloseThisPage(1);
        }

        void Get5Stamps_OnTapped(object sender, EventArgs e)
        {
            CloseThisPage(5);
        }

        void Get10Stamps_OnTapped(object sender, EventArgs e)
        {
            CloseThisPage(10);
        }

        void ViewIncluded_OnTapped(object sender, EventArgs e)
        {
            StampShoppingPointsViewPage result = new StampShoppingPointsViewPage();


            Navigation.PushAsync(result);
        }

        void StampMyCardButton_Clicked(object sender, EventArgs e)
        {
            CloseThisPage(stampchosen);
        }

        void Checkbox_OnTapped(object sender, EventArgs e)
        {
            // Stays 1 until CloseThisPage runs, so it also affects popups created before then.
            PressedIncluded = 1;
            Underline.IsVisible = true;
            MoreStampsLabel.IsVisible = true;
            Stampcardpopup.Children.Remove(ImageView);

        }
        private void OnBindingContextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Puts the page back into its unchecked state so this instance can be shown again. Callers
        /// receive the count before the popup is dismissed.
        /// </summary>
        private void CloseThisPage(int NumberofStamps)
        {
            SelectionOfStamps?.Invoke(NumberofStamps);
            stampchosen = 0;
            Navigation.PopPopupAsync();
            Underline.IsVisible = false;
            MoreStampsLabel.IsVisible = false;
            Checkbox.Source = ImageSource.FromFile("emptycheckbox.png");
            // Resets the shared flag so the next popup starts unchecked.
            PressedIncluded = 0;
            AbsoluteLayout.SetLayoutBounds(Image1, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image2, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image3, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image4, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image5, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image6, new Rectangle(0, 0, 113, 113));
        }
    }
}
