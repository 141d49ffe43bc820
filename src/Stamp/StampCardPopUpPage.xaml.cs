/*
 * Shows a stamp card as a popup: six image slots show the stamps the user already has, and tapping
 * open slots marks new stamps, which are filled and cleared strictly in order after the existing
 * count. `_stampCounter` holds the new marks, and SetStampLabel recomputes the label and reward
 * checkbox after every change. The stamp button hands the counter and reward flag to a staff
 * verification popup. A parameterless constructor builds the page with a scale animation and the
 * static `PressedIncluded` flag. CloseThisPage reports 1, 5 or 10 through `SelectionOfStamps`,
 * pops the popup and resets the layout.
 */
using FFImageLoading.Forms;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using System.Runtime.CompilerServices;
using Rg.Plugins.Popup.Extensions;

namespace fenravio.Stamp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using fenravio.Common;
    using fenravio.Common.Utilities;
    using fenravio.Models.Local;
    using fenravio.Models.Remote;

    using PCLStorage;

    using Rg.Plugins.Popup.Pages;
    using Rg.Plugins.Popup.Services;

    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    /// <summary>
    /// Stamp card popup page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StampCardPopUpPage : PopupPage, IDisposable
    {
        /// <summary>
        /// Filled by SetStampImages in slot order; the stamp tap handlers index into it by
        /// `UserStampClass.Count + _stampCounter`.
        /// </summary>
        public List<Image> StampImages;

        /// <summary>
        /// Number of new stamps marked in this session, kept between 0 and `StampClass.Count -
        /// UserStampClass.Count`.
        /// </summary>
        private int _stampCounter;
        /// <summary>
        /// Attached to newly marked slots; tapping one unmarks a stamp.
        /// </summary>
        private readonly TapGestureRecognizer _enabledImageTapRecognizer = new TapGestureRecognizer();
        /// <summary>
        /// Attached to open slots; tapping one marks a stamp.
        /// </summary>
        private readonly TapGestureRecognizer _disabledImageTapRecognizer = new TapGestureRecognizer();
        private bool _isCheckboxClickable;
        private bool _shouldGetReward;

        public StampClass StampClass { get; set; }

        public UserStampClass UserStampClass { get; set; }

        public StampCardPopUpPage(StampClass stampClass)
        {
            StampClass = stampClass;
            // Looks up the user's progress for this card by id; with no match, a zero-count record
            // held only by this page is used.
            UserStampClass = UserStampModel.UserStampList.Find(x => x.StampId == StampClass.objectId) ?? new UserStampClass { Count = 0, StampId = StampClass.objectId };
            this.InitializeComponent();
            this.BindingContext = StampClass;
            this._enabledImageTapRecognizer.Tapped += this.EnabledStamp_OnTapped;
            this._disabledImageTapRecognizer.Tapped += this.DisabledStamp_OnTapped;

            // Must run after the handlers are wired, since it attaches the disabled recognizer to
            // open slots.
            this.SetStampImages();
            this.SetStampLabel();
        }
        
        /// <summary>
        /// The page is torn down when it disappears, that is when it is closed; a popup pushed on
        /// top of it does not make it disappear.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Dispose runs first, so the page's tap handlers and content are gone once it has
            // disappeared.
            this.Dispose();
            base.OnDisappearing();
        }

        public void Dispose()
        {
            this.ImageView.Source = null;
            this._enabledImageTapRecognizer.Tapped -= this.EnabledStamp_OnTapped;
            this._disabledImageTapRecognizer.Tapped -= this.DisabledStamp_OnTapped;
            // SetImageSource returns early on a null binding context, so clearing it here loads no
            // image.
            this.BindingContext = null;
            this.Content = null;
        }

        private void SetStampLabel()
        {
            // Example: card Count 6, existing 2, new 1 gives 3 < 6, so the label reads "Just 3
            // more stamps to go!".
            if (UserStampClass.Count + this._stampCounter < StampClass.Count)
            {
                this.Checkbox.IsVisible = false;
                this.Underline.IsVisible = false;
                this.MoreStampsLabel.Text = "Just " + (StampClass.Count - (UserStampClass.Count + this._stampCounter)) + " more stamps to go!";
                this._isCheckboxClickable = false;
                // A card that is no longer full takes back a reward ticked before.
                this._shouldGetReward = false;
            }
            else
            {
                this.Checkbox.Source = "emptycheckbox.png";
                this.Checkbox.IsVisible = true;
                this.Underline.IsVisible = true;
                this.MoreStampsLabel.Text = "Get your Discount Item now as well?";
                this._isCheckboxClickable = true;
                // Reaching a full card also resets the reward, so the checkbox always starts
                // unticked.
                this._shouldGetReward = false;
            }
        }

        private void OnBindingContextChanged(object sender, EventArgs e)
        {
            this.SetImageSource();
        }

        private void SetStampImages()
        {
            this.StampImages = new List<Image> { this.Image1, this.Image2, this.Image3, this.Image4, this.Image5, this.Image6 };
            int existingCount = UserStampClass?.Count ?? 0;
            // Earned stamps fill the first slots; the rest get the tap-to-mark image and
            // recognizer.
            for (int i = 0; i < StampClass.Count; i++)
            {
                if (i < existingCount)
                {
                    this.StampImages[i].Source = "circlestamp.png";
                }
                else
                {
                    this.StampImages[i].Source = "circlehand.png";
                    this.StampImages[i].GestureRecognizers.Add(this._disabledImageTapRecognizer);
                }

                this.StampImages[i].IsVisible = true;

                // Caps the card at six slots: with Count 8, only indices 0 to 5 are shown.
                if (i == 5)
                {
                    break;
                }
            }
        }

        private void SetImageSource()
        {
            StampClass stampClass = this.BindingContext as StampClass;
            if (stampClass == null)
            {
                return;
            }

            string imageName = stampClass.ImageId + ".jpg";
            // The local storage path and the dotted path are both handed to ImageModel, which
            // picks the source.
            string storagePath = FileSystem.Current.LocalStorage.Path + "/SavedImages/" + imageName;
            string nativePath = MyDevice.BrandFolderName + ".SavedImages." + imageName;
            ImageModel.SetImageSource(this.ImageView, imageName, storagePath, nativePath);
        }

        private void DisabledStamp_OnTapped(object sender, EventArgs e)
        {
            // Ignores taps once existing plus new stamps reach the card's count.
            if (UserStampClass.Count + this._stampCounter >= StampClass.Count)
            {
                return;
            }

            this._stampCounter++;
            // The sender is not used: the next open slot is marked whichever one was tapped.
            // Example: existing 2, counter becomes 1, so index 2 is darkened.
            this.StampImages[UserStampClass.Count + this._stampCounter - 1].Source = "circledarkhand.png";
            // Swaps the slot's recognizer so a further tap on it runs EnabledStamp_OnTapped; the
            // Contains checks keep each recognizer from being added twice.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (this.StampImages[UserStampClass.Count + this._stampCounter - 1].GestureRecognizers.Contains(this._disabledImageTapRecognizer))
                {
                    this.StampImages[UserStampClass.Count + this._stampCounter - 1].GestureRecognizers.Remove(this._disabledImageTapRecognizer);
                }

                if (!this.StampImages[UserStampClass.Count + this._stampCounter - 1].GestureRecognizers.Contains(this._enabledImageTapRecognizer))
                {
                    this.StampImages[UserStampClass.Count + this._stampCounter - 1].GestureRecognizers.Add(this._enabledImageTapRecognizer);
                }
            });
            this.SetStampLabel();
        }

        private void EnabledStamp_OnTapped(object sender, EventArgs e)
        {
            // Undoes the most recent mark: after the decrement, `UserStampClass.Count +
            // _stampCounter` is the last marked slot, whichever slot was tapped.
            this._stampCounter--;
            this.StampImages[UserStampClass.Count + this._stampCounter].Source = "circlehand.png";
            Device.BeginInvokeOnMainThread(() =>
            {
                if (this.StampImages[UserStampClass.Count + this._stampCounter].GestureRecognizers.Contains(this._enabledImageTapRecognizer))
                {
                    this.StampImages[UserStampClass.Count + this._stampCounter].GestureRecognizers.Remove(this._enabledImageTapRecognizer);
                }

                if (!this.StampImages[UserStampClass.Count + this._stampCounter].GestureRecognizers.Contains(this._disabledImageTapRecognizer))
                {
                    this.StampImages[UserStampClass.Count + this._stampCounter].GestureRecognizers.Add(this._disabledImageTapRecognizer);
                }
            });
            // May drop the card back below full, which hides the checkbox and clears the reward.
            this.SetStampLabel();
        }

        private async void StampMyCardButton_Clicked(object sender, EventArgs e)
        {
            // At least one new stamp must be marked, or the discount item ticked, before staff
            // verification is opened.
            if (this._stampCounter == 0 && !this._shouldGetReward)
            {
                AlertClass alert = AlertModel.GetAlert(AlertType.Stamp_NotSelected);
                await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);
                return;
            }
            // The page does not change `UserStampClass.Count` itself; the new stamp count and
            // reward choice go to the verification popup.
            StaffVerificationPopUpPage staffVerificationPopUpPage = new StaffVerificationPopUpPage(
                StampClass,
                UserStampClass,
                this._stampCounter,
                this._shouldGetReward);

            await PopupNavigation.Instance.PushAsync(staffVerificationPopUpPage, true);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press, so only this popup is closed.
            PopupNavigation.Instance.PopAsync(true);
            return true;
        }

        private async void ViewIncluded_OnTapped(object sender, EventArgs e)
        {
            IncludedProductsPopUpPage page = new IncludedProductsPopUpPage(StampClass);
            await PopupNavigation.Instance.PushAsync(page, true);
        }

        private void Checkbox_OnTapped(object sender, EventArgs e)
        {
            if (this._isCheckboxClickable)
            {
                // The image is chosen from the flag's value before it is flipped.
                this.Checkbox.Source = this._shouldGetReward ? "emptycheckbox.png" : "selectedcheckbox.png";
                this._shouldGetReward = !this._shouldGetReward;
            }
        }

        /// <summary>
        /// Receives the stamp amount chosen in CloseThisPage; it may be null.
        /// </summary>
        public Action<int> SelectionOfStamps;
        /// <summary>
        /// Static, so it is shared by all instances: the parameterless constructor reads it and
        /// CloseThisPage resets it to 0.
        /// </summary>
        public static int PressedIncluded = 0;
        int stampchosen = 0;

        public StampCardPopUpPage()
        {
            // Sets a 500 ms linear, centred scale animation for the popup before the page is
            // built.
            ScaleAnimation animation = new ScaleAnimation();
            animation.PositionIn = MoveAnimationOptions.Center;
            animation.ScaleIn = 1.0;
            animation.ScaleOut = 0.7;
            animation.DurationIn = 500;
            animation.EasingIn = Easing.Linear;
            this.Animation = animation;

            InitializeComponent();
            // With the flag at 0, the underline and label are hidden; otherwise they are shown and
            // ImageView is removed from the `Stampcardpopup` layout.
            if (PressedIncluded == 0)
            {
                Underline.IsVisible = false;
                MoreStampsLabel.IsVisible = false;

            }
            else
            {
                Underline.IsVisible = true;
                MoreStampsLabel.IsVisible = true;
                Stampcardpopup.Children.Remove(ImageView);
            }
        }

        /// <summary>
        /// Each tap handler closes the page with a fixed stamp amount: 1, 5 or 10.
        /// </summary>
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

        private void CloseThisPage(int NumberofStamps)
        {
            // The callback runs before the popup is popped; with no subscriber, nothing is
            // invoked.
            SelectionOfStamps?.Invoke(NumberofStamps);
            stampchosen = 0;
            // The pop is not awaited, so the resets below run on this instance straight away.
            Navigation.PopPopupAsync();
            Underline.IsVisible = false;
            MoreStampsLabel.IsVisible = false;
            Checkbox.Source = ImageSource.FromFile("emptycheckbox.png");
            // Clearing the static flag makes the next page from the parameterless constructor
            // start with the label hidden.
            PressedIncluded = 0;
            // Puts all six stamp images back at the layout origin at 113 by 113.
            AbsoluteLayout.SetLayoutBounds(Image1, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image2, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image3, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image4, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image5, new Rectangle(0, 0, 113, 113));
            AbsoluteLayout.SetLayoutBounds(Image6, new Rectangle(0, 0, 113, 113));
        }
    }
}
