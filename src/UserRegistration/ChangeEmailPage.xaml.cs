/*
 * Lets a signed-in Parse user change the email address that serves as both their username and
 * their email field. The constructor fills the entry with the current username. The save handler
 * trims the entry and rejects an unchanged or malformed address. It then logs in again with the
 * typed password to confirm identity, checks that no other user already has the new name, saves
 * both fields and returns to the signup view. Back and cancel return there without saving.
 */
using fenravio.Common;
using fenravio.Common.Utilities;
using fenravio.MainViews;
using Microsoft.AppCenter.Crashes;
using Parse;
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.UserRegistration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeEmailPage : IPage
    {

        public ChangeEmailPage()
        {
            InitializeComponent();

            // With no signed-in user the entry stays empty, and saving does nothing.
            if (ParseUser.CurrentUser != null)
            {
                _emailEntry.Text = ParseUser.CurrentUser.Username;
            }
        }

        void Back_Tapped(object sender, EventArgs e)
        {
            MyDevice.rootPage.OpenSignup();
        }

        void CancelButton_Clicked(object sender, EventArgs e)
        {
            MyDevice.rootPage.OpenSignup();
        }

        async void SaveButton_Clicked(object sender, EventArgs e)
        {
            if (ParseUser.CurrentUser != null)
            {
                // Spaces the keyboard adds around the address are no part of it.
                _emailEntry.Text = _emailEntry.Text?.Trim();
                // Comparing against Username works because the address is stored as the username,
                // so re-entering the same address with extra spaces ends here after trimming.
                if (_emailEntry.Text == ParseUser.CurrentUser.Username)
                {
                    await DisplayAlert("Warning", "You haven't changed your email address!", "OK");
                    return;
                }

                // A null entry skips the format check and goes on to the login step.
                if (_emailEntry.Text != null && !Regex.Match(_emailEntry.Text.Trim(), @"^[\w!#$%&'*+\-/=?\^_`{|}~]+(\.[\w!#$%&'*+\-/=?\^_`{|}~]+)*@((([\w]+([-\w]*[\w]+)*\.)+[a-zA-Z]+)|((([01]?[0-9]{1,2}|2[0-4][0-9]|25[0-5]).){3}[01]?[0-9]{1,2}|2[0-4][0-9]|25[0-5]))\z").Success)
                {
                    await DisplayAlert("Warning", $"{_emailEntry.Text} is not a valid e-mail address!", "OK");
                    return;
                }

                ParseUser user = null;
                var username = ParseUser.CurrentUser.Username;
                var email = ParseUser.CurrentUser.Email;
                try
                {
                    // Logging in again with the typed password checks it; a wrong password throws
                    // before user is set, and the catch uses that to tell the two kinds of failure
                    // apart.
                    user = await ParseUser.LogInAsync(username, _passwordEntry.Text);

                    if (user != null)
                    {
                        // Any existing user whose username equals the new address, counted on the
                        // server, blocks the change.
                        if (await ParseUser.Query.WhereEqualTo("username", _emailEntry.Text).CountAsync() != 0)
                        {
                            await DisplayAlert("Warning", $"A user with '{_emailEntry.Text}' email already exists!", "OK");
                            return;
                        }
                        user.Username = _emailEntry.Text;
                        user["email"] = _emailEntry.Text;
                        await user.SaveAsync();

                        await DisplayAlert("Success!", "Your email address is updated!", "OK");
                        MyDevice.rootPage.OpenSignup();
                    }
                }
                catch (Exception ex)
                {
                    // Each failure is reported to App Center before any alert is shown.
                    Crashes.TrackError(ex);
                    if (user == null)
                    {
                        await DisplayAlert("Fail", "Your password is incorrect. Please try again.", "OK");
                        return;
                    }
                    // The password was right but the check or the save failed, so the user keeps
                    // the saved address.
                    user.Username = username;
                    user["email"] = email;
                    await DisplayAlert("Fail", "Your email address could not be updated. Please try again.", "OK");
                }
            }
        }

    }
}
