using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using fenravio.MainViews;
using fenravio.Common;
using Parse;
using Microsoft.AppCenter.Crashes;
using fenravio.Common.Utilities;

namespace fenravio.UserRegistration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPage : IPage
    {
        public ChangePasswordPage()
        {
            InitializeComponent();
        }

        void Back_Tapped(object sender, EventArgs e)
        {
            MyDevice.rootPage.OpenSignup();
        }

        void CancelButton_Clicked(object sender, EventArgs e)
        {
            MyDevice.rootPage.OpenSignup();
        }
        void ButtonVisibiltyDown1(object sender, EventArgs e)
        {
            // Text shows only while pressed; release masks it again.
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

        async void SaveButton_Clicked(object sender, EventArgs e)
        {
            // With nobody signed in, the tap does nothing and shows no alert.
            if (ParseUser.CurrentUser != null)
            {
                // Checked before any network call, so a mismatch never reaches the server.
                if (_newPasswordEntry.Text != _confirmPasswordEntry.Text)
                {
                    await DisplayAlert("Warning", "Your password doesn't match. Please check your password!", "OK");
                    return;
                }
                try
                {
                    // Signing in again with the stored username confirms the old password. A wrong
                    // one makes LogInAsync throw, which lands in the catch below.
                    ParseUser user = await ParseUser.LogInAsync(ParseUser.CurrentUser.Username, _oldPasswordEntry.Text);
                    if (user != null )
                    {
                        user.Password = _newPasswordEntry.Text;
                        await user.SaveAsync();
                        await DisplayAlert("Success!", "Your password is updated!", "OK");
                        MyDevice.rootPage.OpenSignup();
                    }
                }
                catch (Exception ex)
                {
                    Crashes.TrackError(ex);
                    // Every failure, including a failed save, shows this same message and is
                    // reported to App Center first.
                    await DisplayAlert("Fail", "Your password is incorrect. Please try again.", "OK");
                }
            }
           
        }
  
    }
    
}
