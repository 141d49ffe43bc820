/*
 * Shows a popup page that collects a star rating and an optional comment, then saves them as a
 * Parse "Feedback" object linked to the current user. The constructor builds every view once,
 * sizes each through MyDevice scaling, and stacks them in a RelativeLayout where each row's top is
 * tied to the bottom of the row above. The editor's own text acts as its placeholder: the focus
 * handlers swap it in and out, and the send handler treats that same string as an empty comment.
 * After a successful save the page pops itself, and whenever it disappears it unhooks its handlers
 * and drops its view references.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Services;
using fenravio.Common;
using Microsoft.AppCenter.Crashes;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Parse;
using FFImageLoading.Forms;

namespace fenravio
{
    public class FeedbackFormPopUpView : Rg.Plugins.Popup.Pages.PopupPage, IDisposable
    {
        readonly CustomizableLabel _feedbackHeading;
        readonly CustomizableLabel _feedbackExperiance;

        readonly CachedImage _happyImage, _sadImage, _angryImage;
        Button _happyButton, _sadButton, _angryButton;

        StarRatings _rating;

        Editor _itemEditor;
        Border _editorBorder;
        RelativeLayout _formLayout;
        Button _doneButton, _cancelButton;

        string _feeling;
        BorderAbsoluteLayout _mainLayout;
        BoxView _ratingBackground;
        BoxView _feedbackBackground;

        /// <summary>
        /// Fixed scaled height shared by the outer frame and the inner RelativeLayout, so the form
        /// fills the rounded frame exactly.
        /// </summary>
        double LayoutHeight;
        /// <summary>
        /// Set from the constructor argument; when true, a send also updates the feedback prompt
        /// count before the object is saved.
        /// </summary>
        bool isAfterOrderDelivery;

        public FeedbackFormPopUpView(bool isFromNotification = false)
        {
            isAfterOrderDelivery = isFromNotification;
            // The popup comes in from the bottom over 500 ms at full scale and shrinks toward 0.7
            // of its size when it closes.
            Animation = new ScaleAnimation
            {
                PositionIn = MoveAnimationOptions.Bottom,
                ScaleIn = 1,
                ScaleOut = 0.7,
                DurationIn = 500,
                EasingIn = Easing.Linear
            };
            LayoutHeight = MyDevice.GetScaledSize(600);

            // The frame is the screen width less 50 scaled units, which leaves a margin on both
            // sides. Clipping to the border makes the 20-unit rounded corners cut off child views.
            _mainLayout = new BorderAbsoluteLayout
            {
                WidthRequest = MyDevice.ScreenWidth - MyDevice.GetScaledSize(50),
                HeightRequest = LayoutHeight,
                BackgroundColor = Color.FromRgb(246, 246, 246),
                CornerRadius = MyDevice.GetScaledSize(20),
                Stroke = Color.Transparent,
                StrokeThickness = 1,
                IsClippedToBorder = true,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            _formLayout = new RelativeLayout { WidthRequest = MyDevice.ScreenWidth - MyDevice.GetScaledSize(50), HeightRequest = LayoutHeight };

            _feedbackHeading = new CustomizableLabel
            {
                WidthRequest = _formLayout.WidthRequest - MyDevice.GetScaledSize(5),
                HeightRequest = MyDevice.GetScaledSize(80),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                BackgroundColor = Color.White,
                TextColor = MyDevice.GreenColor,
                Text = "Rate us",
                FontSize = MyDevice.GetScaledFontSize(30)
            };

            _feedbackExperiance = new CustomizableLabel
            {
                WidthRequest = _formLayout.WidthRequest - MyDevice.GetScaledSize(50),
                HeightRequest = MyDevice.GetScaledSize(0),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.Gray,
                Text = "Your valuable feedback matters alot to improve our services.",
                FontSize = MyDevice.GetScaledFontSize(24)
            };

            _feedbackBackground = new BoxView
            {
                WidthRequest = _formLayout.WidthRequest - MyDevice.GetScaledSize(5),
                HeightRequest = _feedbackExperiance.HeightRequest,
                Color = Color.White
            };

            // The star widget is given its width and height here; its TotalStarsSelected value is
            // what the send handler checks and saves.
            _rating = new StarRatings(_formLayout.WidthRequest - MyDevice.GetScaledSize(100), MyDevice.GetScaledSize(120));

            // Made 36 scaled units taller than the stars, so the stars, placed 20 units below the
            // label, sit inside this strip with room above and below.
            _ratingBackground = new BoxView
            {
                WidthRequest = _formLayout.WidthRequest - MyDevice.GetScaledSize(5),
                HeightRequest = _rating.HeightRequest + MyDevice.GetScaledSize(36)
            };

            // The starting text doubles as a grey italic placeholder. The same exact string is
            // compared in the focus, unfocus and send handlers, so a change to it must be made in
            // all four places.
            _itemEditor = new Editor
            {
                WidthRequest = _formLayout.WidthRequest + MyDevice.GetScaledSize(3),
                HeightRequest = MyDevice.GetScaledSize(215),
                BackgroundColor = Color.White,
                IsEnabled = true,
                Text = "Please leave your comments...",
                FontSize = MyDevice.GetScaledFontSize(20.83f),
                FontAttributes = FontAttributes.Italic,
                TextColor = Color.FromRgb(141, 149, 151)
            };
            _itemEditor.Focused += OnItemEditorFocused;
            _itemEditor.Unfocused += OnItemEditorUnFocused;

            // The border is 4 units narrower than the editor and clips it to 25-unit rounded
            // corners, with a grey background behind it.
            _editorBorder = new Border
            {
                WidthRequest = _itemEditor.WidthRequest - MyDevice.GetScaledSize(4),
                HeightRequest = _itemEditor.HeightRequest,
                IsClippedToBorder = true,
                CornerRadius = MyDevice.GetScaledSize(25),
                Content = _itemEditor,
                BackgroundColor = Color.FromRgb(141, 149, 151),
                InputTransparent = false
            };

            _doneButton = new Button
            {
                WidthRequest = MyDevice.GetScaledSize(165),
                HeightRequest = MyDevice.GetScaledSize(65),
                FontAttributes = FontAttributes.Bold,
                FontSize = MyDevice.FontSizeSmall,
                Text = "Send",
                BackgroundColor = MyDevice.GreenColor,
                TextColor = Color.White,
                BorderRadius = Device.RuntimePlatform == Device.iOS ? 10 : 8,
                BorderColor = Color.Transparent
            };
            _doneButton.Clicked += OnDoneClicked;

            _cancelButton = new Button
            {
                WidthRequest = MyDevice.GetScaledSize(165),
                HeightRequest = MyDevice.GetScaledSize(65),
                FontAttributes = FontAttributes.Bold,
                FontSize = MyDevice.FontSizeSmall,
                Text = "Back",
                BackgroundColor = MyDevice.GreenColor,
                TextColor = Color.White,
                BorderRadius = Device.RuntimePlatform == Device.iOS ? 10 : 8,
                BorderColor = Color.Transparent
            };
            _cancelButton.Clicked += OnCancelClicked;

               // Pinned to the top and centred: x = (form width − heading width) / 2, which is 2.5
               // scaled units because the heading is 5 units narrower than the form.
               _formLayout.Children.Add(_feedbackHeading,
                Constraint.Constant((_formLayout.WidthRequest - _feedbackHeading.WidthRequest) / 2),
                Constraint.Constant(MyDevice.GetScaledSize(0)),
                null,
                null);

            // This white strip and the explanatory label below share the same top, 5 units under
            // the heading. The label is added later, so it draws over the strip.
            _formLayout.Children.Add(_feedbackBackground,
                Constraint.Constant((_formLayout.WidthRequest - _feedbackBackground.WidthRequest) / 2),
                Constraint.RelativeToView(_feedbackHeading,
                (layout, view) =>
                {
                    return view.Bounds.Bottom + MyDevice.GetScaledSize(5);
                }),
                null,
                null);

            _formLayout.Children.Add(_feedbackExperiance,
                Constraint.Constant((_formLayout.WidthRequest - _feedbackExperiance.WidthRequest) / 2),
                Constraint.RelativeToView(_feedbackHeading,
                (layout, view) =>
                {
                    return view.Bounds.Bottom + MyDevice.GetScaledSize(5);
                }),
                null,
                null);

            // Starts at x 0 and 5 units below the label. The stars start 20 units below the label,
            // so they sit 15 units inside this background.
            _formLayout.Children.Add(_ratingBackground,
                Constraint.Constant(0),
                Constraint.RelativeToView(_feedbackExperiance,
                (layout, view) =>
                {
                    return view.Bounds.Bottom + MyDevice.GetScaledSize(5);
                }),
                null,
                null);

            _formLayout.Children.Add(_rating,
                Constraint.Constant((_formLayout.WidthRequest - _rating.WidthRequest) / 2),
                Constraint.RelativeToView(_feedbackExperiance,
                (layout, view) =>
                {
                    return view.Bounds.Bottom + MyDevice.GetScaledSize(20);
                }),
                null,
                null);

            // Placed 5 units below the rating background and shifted 1 unit left of centre.
            _formLayout.Children.Add(_editorBorder,
                Constraint.Constant((_formLayout.WidthRequest - _editorBorder.WidthRequest) / 2 - MyDevice.GetScaledSize(1)),
                Constraint.RelativeToView(_ratingBackground,
                (layout, view) =>
                {
                    return view.Bounds.Bottom + MyDevice.GetScaledSize(5);
                }),
                null,
                null);

            // Both buttons share a top 25 units below the editor. Back's x is W − 165 − 40 − 165
            // and Send's is W − 165 − 20 (scaled), so Back ends at W − 205 and Send begins at W −
            // 185, leaving a 20-unit gap.
            _formLayout.Children.Add(_cancelButton,
                Constraint.Constant(_formLayout.WidthRequest - _cancelButton.WidthRequest - MyDevice.GetScaledSize(40) - _doneButton.WidthRequest),
                Constraint.RelativeToView(_editorBorder,
                (layout, view) =>
                {
                    return view.Bounds.Bottom + MyDevice.GetScaledSize(25);
                }),
                null,
                null);

            _formLayout.Children.Add(_doneButton,
                Constraint.Constant(_formLayout.WidthRequest - _doneButton.WidthRequest - MyDevice.GetScaledSize(20)),
                Constraint.RelativeToView(_editorBorder,
                (layout, view) =>
                {
                    return view.Bounds.Bottom + MyDevice.GetScaledSize(25);
                }),
                null,
                null);

            // The form fills the absolute layout from its origin at its own requested size.
            _mainLayout.Children.Add(_formLayout,
                new Rectangle(0, 0, _formLayout.WidthRequest, _formLayout.HeightRequest),
                AbsoluteLayoutFlags.None);

            Content = _mainLayout;
        }

        void OnItemEditorFocused(object sender, FocusEventArgs e)
        {
            // Text is cleared only when it is exactly the placeholder, so text the user has typed
            // stays after a later refocus.
            if (_itemEditor.Text == "Please leave your comments...")
            {
                _itemEditor.Text = "";
            }
        }

        void OnItemEditorUnFocused(object sender, FocusEventArgs e)
        {
            // The placeholder comes back only when the text is exactly empty; text made only of
            // spaces is kept as is.
            if (_itemEditor.Text == "")
            {
                _itemEditor.Text = "Please leave your comments...";
            }
        }

        async void OnDoneClicked(object sender, EventArgs e)
        {
            // With zero stars the handler returns after the alert and before disabling the button,
            // so the user can choose a rating and send again.
            if (_rating.TotalStarsSelected == 0)
            {
                await Application.Current.MainPage.DisplayAlert("Attention!", "Please leave a rating for us.", "Ok");
                return;
            }
            // Disabling Send blocks a second tap while the awaits run. Only the failure path turns
            // it back on; on success the page is popped instead.
            _doneButton.IsEnabled = false;
            try
            {
                Dictionary<string, object> reportDictionary = new Dictionary<string, object>();
                reportDictionary.Add("Rating_Type", _feeling);
                reportDictionary.Add("Rating_Recommendation", _rating.TotalStarsSelected.ToString());

                // The analytics event goes through the platform-registered IAnalytics service
                // before anything is saved, so it is logged even if the save later fails.
                DependencyService.Get<IAnalytics>().LogFabricReatedContent(_rating.TotalStarsSelected, "FeedBack", _feeling, " ");
                ParseObject feedback = new ParseObject("Feedback");
                feedback["Rating"] = _rating.TotalStarsSelected;
                // The placeholder is stored as an empty comment, so an untouched editor never
                // sends its own prompt text.
                feedback["Comment"] = _itemEditor.Text == "Please leave your comments..." ? "" : _itemEditor.Text;
                feedback["User"] = ParseUser.CurrentUser;
                // The count update is awaited before SaveAsync. If it throws, the feedback is not
                // saved and the connection alert is shown.
                if (isAfterOrderDelivery)
                {
                    await MyDevice.UpdateFeedbackPromptsCount();
                }
                await feedback.SaveAsync();

                // The rating is read back from the saved object: 4 or 5 stars opens the rate-us
                // popup, and 1 to 3 stars shows the feedback alert. The page is popped in both
                // cases.
                if (feedback.Get<int>("Rating") > 3)
                {
                    RateUsDialogManager rateUsDialog = new RateUsDialogManager();
                    rateUsDialog.OpenRateUsPopup();
                }
                else
                {
                    AlertClass alert = AlertModel.GetAlert(AlertType.Feedback_Alert);
                    await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);
                }

                await PopupNavigation.Instance.PopAsync();
            }
            catch (Exception x)
            {
                // On any failure the button is turned back on, the error is reported to App
                // Center, and a connection alert is shown. The page stays open, so the user can
                // retry with the same input.
                _doneButton.IsEnabled = true;

                Crashes.TrackError(x);
                AlertClass alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);
            }
        }

        /// <summary>
        /// Back closes the popup without saving anything.
        /// </summary>
        async void OnCancelClicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }

        void OnHappyClicked(object sender, EventArgs e)
        {
            _feeling = "Happy";
            _happyImage.Source = nameof(Assets.Feedback_Happy_Selected) + ".png";
            _sadImage.Source = nameof(Assets.Feedback_Sad) + ".png";
            _angryImage.Source = nameof(Assets.Feedback_Angry) + ".png";
        }

        void OnSadClicked(object sender, EventArgs e)
        {
            _feeling = "Neutral";
            _happyImage.Source = nameof(Assets.Feedback_Happy) + ".png";
            _sadImage.Source = nameof(Assets.Feedback_Sad_Selected) + ".png";
            _angryImage.Source = nameof(Assets.Feedback_Angry) + ".png";
        }

        void OnAngryClicked(object sender, EventArgs e)
        {
            _feeling = "Upset";
            _happyImage.Source = nameof(Assets.Feedback_Happy) + ".png";
            _sadImage.Source = nameof(Assets.Feedback_Sad) + ".png";
            _angryImage.Source = nameof(Assets.Feedback_Angry_Selected) + ".png";
        }

        /// <summary>
        /// Dispose runs before the base call each time the page disappears, whether it was closed
        /// by Send, by Back, or from outside.
        /// </summary>
        protected override void OnDisappearing()
        {
            Dispose();
            base.OnDisappearing();
        }

        /// <summary>
        /// Removes the editor's focus handlers and both button click handlers, disposes the star
        /// widget, and clears the fields, so the page no longer holds its handlers or the star
        /// widget after it closes.
        /// </summary>
        public void Dispose()
        {
            _feeling = null;

            _feedbackHeading.Text = null;

            _feedbackBackground = null;

            _itemEditor.Focused -= OnItemEditorFocused;
            _itemEditor.Unfocused -= OnItemEditorUnFocused;
            _itemEditor.Text = null;
            _itemEditor = null;

            _rating.Dispose();
            _rating = null;

            _ratingBackground = null;

            _doneButton.Clicked -= OnDoneClicked;
            _cancelButton.Clicked -= OnCancelClicked;

            _formLayout = null;
        }
    }
}
