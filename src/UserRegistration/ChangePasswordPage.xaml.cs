/*
 * Builds a password-change screen entirely in code and lets the signed-in Parse user replace their
 * password. InitializeComponent creates every control, stores the three password entries in
 * fields, and wires taps and press gestures to the handlers. Save checks that the new and confirm
 * fields match, logs in again with the typed current password, then saves the new one on the
 * returned user. Holding an eye area shows its field's text, and releasing hides it again. Back
 * and Cancel return to the signup view through the shared root page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using fenravio.MainViews;
using fenravio.Common;
using Parse;
using Microsoft.AppCenter.Crashes;
using fenravio.Common.Utilities;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Services;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace fenravio.UserRegistration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPage : IPage
    {
        /// <summary>
        /// The handlers read the entry fields, so this constructor must create them before any
        /// gesture can fire.
        /// </summary>
        public ChangePasswordPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Back and Cancel both go to the same signup view.
        /// </summary>
        void Back_Tapped(object sender, EventArgs e)
        {
            MyDevice.rootPage.OpenSignup();
        }

        void CancelButton_Clicked(object sender, EventArgs e)
        {
            MyDevice.rootPage.OpenSignup();
        }
        /// <summary>
        /// Pressing the eye beside the new password shows its text; ButtonVisibiltyUp1 hides it
        /// again on release.
        /// </summary>
        void ButtonVisibiltyDown1(object sender, EventArgs e)
        {
            _newPasswordEntry.IsPassword = false;
        }
        void ButtonVisibiltyUp1(object sender, EventArgs e)
        {
            _newPasswordEntry.IsPassword = true;
        }

        // Confirm Password 
        void ButtonVisibiltyDown2(object sender, EventArgs e)
        {
            _confirmPasswordEntry.IsPassword = false;
        }
        void ButtonVisibiltyUp2(object sender, EventArgs e)
        {
            _confirmPasswordEntry.IsPassword = true;
        }

        /// <summary>
        /// With no current user the tap does nothing and no message appears.
        /// </summary>
        async void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (ParseUser.CurrentUser != null)
            {
                // This is a plain string comparison, so two empty fields count as a match and
                // reach the login step.
                if (_newPasswordEntry.Text != _confirmPasswordEntry.Text)
                {
                    await DisplayAlert("Warning", "Your password doesn't match. Please check your password!", "OK");
                    return;
                }
                try
                {
                    // Logging in again with the stored username and the typed current password
                    // checks the old password; a wrong one throws into the catch below.
                    ParseUser user = await ParseUser.LogInAsync(ParseUser.CurrentUser.Username, _oldPasswordEntry.Text);
                    // Only the user object returned by the login gets the new password, and the
                    // new password is stored only by the SaveAsync call that follows.
                    if (user != null )
                    {
                        user.Password = _newPasswordEntry.Text;
                        await user.SaveAsync();
                        await DisplayAlert("Success!", "Your password is updated!", "OK");
                        // The page leaves only after the save and the success alert have both
                        // completed.
                        MyDevice.rootPage.OpenSignup();
                    }
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                    await DisplayAlert("Fail", "Your password is incorrect. Please try again.", "OK");
                }
            }
           
        }
  

        /// <summary>
        /// InitializeComponent assigns all five fields; each sits inside a bordered row of the
        /// fields layout.
        /// </summary>
        private CustomizableEntry _oldPasswordEntry;
        private CustomizableEntry _newPasswordEntry;
        private MR.Gestures.AbsoluteLayout eye1;
        private CustomizableEntry _confirmPasswordEntry;
        private MR.Gestures.AbsoluteLayout eye2;

        /// <summary>
        /// Every size, position, corner radius and font size is bound to "." through
        /// StaticScaledSizeConverter, with the numbers passed as a string parameter. The parameters
        /// place the header at y 0, the title strip at y 70 and the fields group at y 190. Inside
        /// that group the three rows sit at 0, 70 and 140 and the buttons at 235.
        /// </summary>
        private void InitializeComponent()
        {
            BackgroundColor = new Color(0.9647058844566345, 0.9647058844566345, 0.9647058844566345, 1);
            Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);


            AbsoluteLayout absoluteLayout = new AbsoluteLayout
            {
                WidthRequest = Common.Utilities.MyDevice.ScreenWidth,
                HeightRequest = Common.Utilities.MyDevice.ScreenHeight,
                BackgroundColor = new Color(0.9647058844566345, 0.9647058844566345, 0.9647058844566345, 1)
            };

            BorderAbsoluteLayout backSquareBorder = new BorderAbsoluteLayout
            {
                Stroke = new Color(0.9372549057006836, 0.9372549057006836, 0.9450980424880981, 1),
                StrokeThickness = 1,
                BackgroundColor = Color.White
            };

            backSquareBorder.SetBinding
                (
                BorderAbsoluteLayout.CornerRadiusProperty,
                new Binding(".", converter:
                        Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0")
                );

            backSquareBorder.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                        Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|0|640|70|1")
                );


            BorderAbsoluteLayout frontSquareBorder = new BorderAbsoluteLayout
            {
                Stroke = Color.Transparent
            };

            frontSquareBorder.SetBinding
                (
                BorderAbsoluteLayout.CornerRadiusProperty,
                new Binding(".", converter:
                        Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0")
                );

            frontSquareBorder.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                        Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|0|170|70|1")
                );

            TapGestureRecognizer backButtonGesture = new TapGestureRecognizer();
            backButtonGesture.Tapped += Back_Tapped;
            frontSquareBorder.GestureRecognizers.Add(backButtonGesture);

            Image backButton = new Image
            {
                Source = ImageSource.FromFile("BackButton_Grey.png")
            };
            backButton.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "30|19|17|31|1")
                );

            frontSquareBorder.Children.Add(backButton);
            Image logoImage = new Image
            {
                Source = ImageSource.FromFile("registerp_800logo.png")
            };
            logoImage.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                                new Binding(".", converter:
                        Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "70|16|68|37|1")
                );

            frontSquareBorder.Children.Add(logoImage);
            backSquareBorder.Children.Add(frontSquareBorder);
            absoluteLayout.Children.Add(backSquareBorder);



            BorderAbsoluteLayout whiteSquareBorder = new BorderAbsoluteLayout
            {
                Stroke = new Color(0.9372549057006836, 0.9372549057006836, 0.9450980424880981, 1),
                StrokeThickness = 1,
                BackgroundColor = Color.White
            };

            whiteSquareBorder.SetBinding
                (
                BorderAbsoluteLayout.CornerRadiusProperty,
                new Binding(".", converter:
                        Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0")
                );

            whiteSquareBorder.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                        Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|70|640|85|1")
                );

            Label passwordLabel = new Label
            {
                Text = "CHANGE PASSWORD",
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            passwordLabel.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "45|0|595|85|1")
                );
            passwordLabel.TextColor = new Color(0.22745098173618317, 0.6196078658103943, 0.8313725590705872, 1);
            passwordLabel.SetBinding
                (
                Label.FontSizeProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "19")
                );
            whiteSquareBorder.Children.Add(passwordLabel);


            absoluteLayout.Children.Add(whiteSquareBorder);

            AbsoluteLayout fieldsAbsoluteLayout = new AbsoluteLayout();

            fieldsAbsoluteLayout.SetBinding
            (
            Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "50|190|540|330|1")
            );

            BorderAbsoluteLayout oldPasswordBorder = new BorderAbsoluteLayout
            {
                Stroke = new Color(0.6235294342041016, 0.6274510025978088, 0.6274510025978088, 1),
                StrokeThickness = 1,
                BackgroundColor = Color.White
            };

            oldPasswordBorder.SetBinding
            (
            BorderAbsoluteLayout.CornerRadiusProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "10")
            );

            oldPasswordBorder.SetBinding
            (
            Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|0|540|60|1")
            );

            Image lock1 = new Image
            {
                Source = ImageSource.FromFile("registerp_lock.png")
            };
            lock1.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "21|13|20|25|1")
                );

            oldPasswordBorder.Children.Add(lock1);

            _oldPasswordEntry = new CustomizableEntry
            {
                VerticalOptions = LayoutOptions.Center,
                Placeholder = "Enter Current Password",
                BackgroundColor = Color.Transparent,
                TextColor = new Color(0.4000000059604645, 0.40392157435417175, 0.40392157435417175, 1),
                PlaceholderColor = new Color(0.6078431606292725, 0.6117647290229797, 0.6117647290229797, 1),
                Keyboard = Keyboard.Plain,
                IsPassword = true

            };
            _oldPasswordEntry.SetBinding(CustomizableEntry.LeftPaddingProperty, new Binding
                (
                ".",
                converter: Common.Utilities.MyDevice.StaticScaledSizeConverter,
                converterParameter: "30"));

            _oldPasswordEntry.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "50|0|490|60|1")
                );

            _oldPasswordEntry.SetBinding
               (
               Entry.FontSizeProperty,
               new Binding(".", converter:
               Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "19")
               );
            oldPasswordBorder.Children.Add(_oldPasswordEntry);
            fieldsAbsoluteLayout.Children.Add(oldPasswordBorder);



            BorderAbsoluteLayout newPasswordBorder = new BorderAbsoluteLayout
            {
                Stroke = new Color(0.6235294342041016, 0.6274510025978088, 0.6274510025978088, 1),
                StrokeThickness = 1,
                BackgroundColor = Color.White
            };

            newPasswordBorder.SetBinding
            (
            BorderAbsoluteLayout.CornerRadiusProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "10")
            );

            newPasswordBorder.SetBinding
            (
            Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|70|540|60|1")
            );

            Image lock2 = new Image
            {
                Source = ImageSource.FromFile("registerp_lock.png")
            };
            lock2.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "21|13|20|25|1")
                );

            newPasswordBorder.Children.Add(lock2);

            _newPasswordEntry = new CustomizableEntry
            {
                VerticalOptions = LayoutOptions.Center,
                Placeholder = "New Password",
                BackgroundColor = Color.Transparent,
                TextColor = new Color(0.4000000059604645, 0.40392157435417175, 0.40392157435417175, 1),
                PlaceholderColor = new Color(0.6078431606292725, 0.6117647290229797, 0.6117647290229797, 1),
                Keyboard = Keyboard.Plain,
                IsPassword = true

            };
            _newPasswordEntry.SetBinding(CustomizableEntry.LeftPaddingProperty, new Binding
                (
                ".",
                converter: Common.Utilities.MyDevice.StaticScaledSizeConverter,
                converterParameter: "30"));
            _newPasswordEntry.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "50|0|440|60|1")
                );
            _newPasswordEntry.SetBinding
               (
               Entry.FontSizeProperty,
               new Binding(".", converter:
               Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "19")
               );
            newPasswordBorder.Children.Add(_newPasswordEntry);
            eye1 = new MR.Gestures.AbsoluteLayout();
            eye1.Down += ButtonVisibiltyDown1;
            eye1.Up += ButtonVisibiltyUp1;
            eye1.SetBinding
            (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "500|0|50|60|1")
            );
            Image eyeImage1 = new Image()
            {
                Source = ImageSource.FromFile("registerp_eye.png")
            };

            eyeImage1.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|18|25|16|1")
                );
            eye1.Children.Add(eyeImage1);
            newPasswordBorder.Children.Add(eye1);
            fieldsAbsoluteLayout.Children.Add(newPasswordBorder);

            BorderAbsoluteLayout confirmPasswordBorder = new BorderAbsoluteLayout
            {
                Stroke = new Color(0.6235294342041016, 0.6274510025978088, 0.6274510025978088, 1),
                StrokeThickness = 1,
                BackgroundColor = Color.White
            };

            confirmPasswordBorder.SetBinding
            (
            BorderAbsoluteLayout.CornerRadiusProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0")
            );

            confirmPasswordBorder.SetBinding
            (
            Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|140|540|60|1")
            );

            Image lock3 = new Image
            {

                Source = ImageSource.FromFile("registerp_lock.png")
            };
            lock3.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "21|13|20|25|1")
                );

            confirmPasswordBorder.Children.Add(lock3);

            _confirmPasswordEntry = new CustomizableEntry
            {
                VerticalOptions = LayoutOptions.Center,
                Placeholder = "Confirm New Password",
                BackgroundColor = Color.Transparent,
                TextColor = new Color(0.4000000059604645, 0.40392157435417175, 0.40392157435417175, 1),
                PlaceholderColor = new Color(0.6078431606292725, 0.6117647290229797, 0.6117647290229797, 1),
                Keyboard = Keyboard.Plain,
                IsPassword = true

            };
            _confirmPasswordEntry.SetBinding(CustomizableEntry.LeftPaddingProperty, new Binding
                (
                ".",
                converter: Common.Utilities.MyDevice.StaticScaledSizeConverter,
                converterParameter: "30"));
            _confirmPasswordEntry.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "50|0|440|60|1")
                );
            _confirmPasswordEntry.SetBinding
               (
               Entry.FontSizeProperty,
               new Binding(".", converter:
               Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "19")
               );

            confirmPasswordBorder.Children.Add(_confirmPasswordEntry);

            eye2 = new MR.Gestures.AbsoluteLayout();
            eye2.Down += ButtonVisibiltyDown2;
            eye2.Up += ButtonVisibiltyUp2;
            eye2.SetBinding
            (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "500|0|50|60|1")
            );
            Image eyeImage2 = new Image()
            {
                Source = ImageSource.FromFile("registerp_eye.png")
            };
            eyeImage2.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|18|25|16|1")
                );
            eye2.Children.Add(eyeImage2);
            confirmPasswordBorder.Children.Add(eye2);

            fieldsAbsoluteLayout.Children.Add(confirmPasswordBorder);

            BorderAbsoluteLayout buttonsBorder = new BorderAbsoluteLayout
            {
                Stroke = Color.Transparent,
                BackgroundColor = Color.Transparent
            };

            buttonsBorder.SetBinding
            (
            BorderAbsoluteLayout.CornerRadiusProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "60")
            );

            buttonsBorder.SetBinding
            (
            Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|235|540|60|1")
            );

            BorderAbsoluteLayout cancelSquareBorder = new BorderAbsoluteLayout
            {
                Stroke = new Color(0.6235294342041016, 0.6274510025978088, 0.6274510025978088, 1),
                BackgroundColor = new Color(0.4000000059604645, 0.40392157435417175, 0.40392157435417175, 1)
            };

            cancelSquareBorder.SetBinding
            (
            BorderAbsoluteLayout.CornerRadiusProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "60")
            );

            cancelSquareBorder.SetBinding
            (
            Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "120|0|200|60|1")
            );

            TapGestureRecognizer cancelButtonGesture = new TapGestureRecognizer();
            cancelButtonGesture.Tapped += CancelButton_Clicked;
            cancelSquareBorder.GestureRecognizers.Add(cancelButtonGesture);

            Label cancelLabel = new Label
            {
                Text = "Cancel",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            cancelLabel.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|0|200|60|1")
                );
            cancelLabel.TextColor = Color.White;
            cancelLabel.SetBinding
                (
                Label.FontSizeProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "24")
                );
            cancelSquareBorder.Children.Add(cancelLabel);


            buttonsBorder.Children.Add(cancelSquareBorder);





            BorderAbsoluteLayout saveSquareBorder = new BorderAbsoluteLayout
            {
                Stroke = new Color(0.6235294342041016, 0.6274510025978088, 0.6274510025978088, 1),
                BackgroundColor = new Color(0, 0.658823549747467, 0.3333333432674408, 1)
            };

            saveSquareBorder.SetBinding
            (
            BorderAbsoluteLayout.CornerRadiusProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "60")
            );

            saveSquareBorder.SetBinding
            (
            Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
            new Binding(".", converter:
                    Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "335|0|200|60|1")
            );

            TapGestureRecognizer saveButtonGesture = new TapGestureRecognizer();
            saveButtonGesture.Tapped += SaveButton_Clicked;
            saveSquareBorder.GestureRecognizers.Add(saveButtonGesture);

            Label saveLabel = new Label
            {
                Text = "Save",
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            saveLabel.SetBinding
                (
                Xamarin.Forms.AbsoluteLayout.LayoutBoundsProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "0|0|200|60|1")
                );
            saveLabel.TextColor = Color.White;
            saveLabel.SetBinding
                (
                Label.FontSizeProperty,
                new Binding(".", converter:
                Common.Utilities.MyDevice.StaticScaledSizeConverter, converterParameter: "24")
                );
            saveSquareBorder.Children.Add(saveLabel);


            buttonsBorder.Children.Add(saveSquareBorder);
            fieldsAbsoluteLayout.Children.Add(buttonsBorder);
            absoluteLayout.Children.Add(fieldsAbsoluteLayout);

            Content = absoluteLayout;
        }


        #region Shwow password
        /// <summary>
        /// These overloads take MR.Gestures DownUpEventArgs and swallow any exception while
        /// toggling.
        /// </summary>
        public void ButtonVisibiltyDown(object sender, MR.Gestures.DownUpEventArgs e)
        {
            try
            {
                _oldPasswordEntry.IsPassword = false;
            }
            catch (Exception)
            { }
        }

        public void ButtonVisibiltyUp(object sender, MR.Gestures.DownUpEventArgs e)
        {
            try
            {
                _oldPasswordEntry.IsPassword = true;
            }
            catch (Exception)
            { }
        }

        public void ButtonVisibiltyDown1(object sender, MR.Gestures.DownUpEventArgs e)
        {
            try
            {
                _newPasswordEntry.IsPassword = false;
            }
            catch (Exception)
            { }
        }

        public void ButtonVisibiltyUp1(object sender, MR.Gestures.DownUpEventArgs e)
        {
            try
            {
                _newPasswordEntry.IsPassword = true;
            }
            catch (Exception)
            { }
        }

        public void ButtonVisibiltyDown2(object sender, MR.Gestures.DownUpEventArgs e)
        {
            try
            {
                _confirmPasswordEntry.IsPassword = false;
            }
            catch (Exception)
            { }
        }

        public void ButtonVisibiltyUp2(object sender, MR.Gestures.DownUpEventArgs e)
        {
            try
            {
                _confirmPasswordEntry.IsPassword = true;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Same hold-to-reveal toggle for the current-password entry, using the EventArgs
        /// signature.
        /// </summary>
        public void ButtonVisibiltyDown0(object sender, EventArgs e)
        {
            try
            {
                _oldPasswordEntry.IsPassword = false;
            }
            catch (Exception)
            { }
        }

        public void ButtonVisibiltyUp0(object sender, EventArgs e)
        {
            try
            {
                _oldPasswordEntry.IsPassword = true;
            }
            catch (Exception)
            { }
        }
        #endregion







        [JsonObject(MemberSerialization.OptIn)]
        public partial class BraleNorCustomer
        {
            /// <summary>
            /// With OptIn serialization only members marked JsonProperty are read or written. The
            /// key strings must match exactly, and only some of them start with an underscore.
            /// </summary>
            [JsonProperty(PropertyName = "Customer_Password")]
            public string CustomerPassword { get; set; }

            [JsonProperty(PropertyName = "_Customer_ID")]
            public int Customer_ID { get; set; }

            [JsonProperty(PropertyName = "_Customer_Name")]
            public string Customer_Name { get; set; }

            [JsonProperty(PropertyName = "_Customer_NRIC")]
            public string Customer_NRIC { get; set; }

            /// <summary>
            /// Typed as object so any JSON value, including null, deserializes without a conversion
            /// error.
            /// </summary>
            [JsonProperty(PropertyName = "_Customer_DOB")]
            public object Customer_DOB { get; set; }

            [JsonProperty(PropertyName = "_Customer_Gender")]
            public string Customer_Gender { get; set; }

            [JsonProperty(PropertyName = "_Customer_Citizenship")]
            public string Customer_Citizenship { get; set; }

            [JsonProperty(PropertyName = "_Customer_Race")]
            public string Customer_Race { get; set; }

            [JsonProperty(PropertyName = "_Customer_RegOutlet")]
            public int Customer_RegOutlet { get; set; }

            [JsonProperty(PropertyName = "Customer_RegDateTime")]
            public DateTimeOffset CustomerRegDateTime { get; set; }

            [JsonProperty(PropertyName = "_Customer_Status")]
            public string Customer_Status { get; set; }

            [JsonProperty(PropertyName = "_Customer_Email")]
            public object Customer_Email { get; set; }

            [JsonProperty(PropertyName = "_Customer_Mobile")]
            public long Customer_Mobile { get; set; }

            [JsonProperty(PropertyName = "User_ID")]
            public int UserID { get; set; }

            [JsonProperty(PropertyName = "BackendUserExist")]
            public bool BackendUserExist { get; set; }

            [JsonProperty(PropertyName = "ReferralSuccessStatus")]
            public bool ReferralSuccessStatus { get; set; }
        }

        /// <summary>
        /// Without attributes, Newtonsoft writes these property names unchanged as JSON keys.
        /// </summary>
        public class UserPassword
        {
            public string Password { get; set; }
            public string New_Password { get; set; }
        }
    }
    
}
