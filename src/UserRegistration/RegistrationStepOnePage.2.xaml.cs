using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using fenravio.Common;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Parse;
using Plugin.Connectivity;
using Xamarin.Forms;
using static fenravio.Common.Utilities.MyDevice;

namespace fenravio.UserRegistration
{
    public partial class RegistrationStepOnePage
    {
        /// <summary>
        /// Runs the whole step: connectivity, field checks, duplicate lookups, then either saves
        /// the signed-in profile or signs up a new user. Every early exit calls HideLoading before
        /// its alert, so the loading overlay never stays up after a return.
        /// </summary>
        async void NextButton_Clicked(object sender, EventArgs e)
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                ShowLoading();
                if (TitlePicker.SelectedIndex < 0)
                {
                    HideLoading();
                    await DisplayAlert("Warning", "Please enter title!", "OK");
                    return;
                }
                foreach (var child in _entryList)
                {
                    // A signed-in user may leave the password, confirm-password and e-mail fields
                    // blank; every other entry must have non-whitespace text. The first empty
                    // entry found is the one named in the alert.
                    if ((ParseUser.CurrentUser != null && (child == _pinEntry || child == _confirmPinEntry || child == _emailEntry) || !string.IsNullOrWhiteSpace(child.Text)))
                        continue;

                    HideLoading();
                    await DisplayAlert("Warning", $"Please enter {child.Placeholder}", "OK");
                    return;
                }

                DateTime birthDate;
                // An unpicked year, month or day gives DateTime.MinValue instead of an error, so
                // the birth date is optional.
                if (_yearPicker.SelectedIndex == -1 || _monthPicker.SelectedIndex == -1 || _dayPicker.SelectedIndex == -1)
                    birthDate = DateTime.MinValue;
                else
                {
                    // The month and day come from the picker index plus one, padded to two digits,
                    // e.g. index 2 gives "03". ParseExact throws if the day does not exist in that
                    // month, and nothing here catches it.
                    var birthDateString = $"{_yearPicker.Items[_yearPicker.SelectedIndex]}-{_monthPicker.SelectedIndex + 1:00}-{_dayPicker.SelectedIndex + 1:00}";
                    birthDate = DateTime.ParseExact(birthDateString, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture);
                }

                var nowDate = MyDevice.DubaiDateTimeNow;
                // A birth date less than _minimumAge years before now is stored as MinValue rather
                // than rejected. With a minimum of 18 and now in 2024, a date in 2010 becomes
                // MinValue.
                if (nowDate.AddYears(-_minimumAge) <= birthDate)
                    birthDate = DateTime.MinValue;
                if (_pinEntry.Text != _confirmPinEntry.Text)
                {
                    HideLoading();
                    await DisplayAlert("Warning", "Your password doesn't match. Please check your password!", "OK");
                    return;
                }

                // Only the length of the typed number is checked here, 9 to 15 characters. The
                // dial-code prefix is added later and is not counted.
                if (_mobileEntry.Text.Length < 9 || _mobileEntry.Text.Length > 15)
                {
                    HideLoading();
                    await DisplayAlert("Warning", "Please check your phone number!", "OK");
                    return;
                }

                //Sign up
                if (ParseUser.CurrentUser == null)
                    {
                        try
                        {
                            // The terms check and the duplicate lookups run only for a new
                            // sign-up. A signed-in user skips them.
                            if (!aggreeClicked)
                            {
                                HideLoading();
                                await DisplayAlert("Warning", "We would love to serve you further but we need you to agree to our terms of use and privacy policy before you can continue", "OK");
                                return;
                            }
                            else if (await ParseUser.Query.WhereEqualTo("username", _emailEntry.Text).CountAsync() != 0)
                            {
                                HideLoading();
                                await DisplayAlert("Warning", $"A user with '{_emailEntry.Text}' email already exists!", "OK");
                                return;
                            }
                            else if (await ParseUser.Query.WhereEqualTo("PhoneNumber", _mobileEntry.Text).CountAsync() != 0)
                            {
                                HideLoading();
                                await DisplayAlert("Warning", $"A user with '{_mobileEntry.Text}' phone number already exists!", "OK");
                                return;
                            }
                        }
                        catch (ParseException pe)
                        {
                            Crashes.TrackError(pe);
                            HideLoading();
                            await DisplayAlert("Error", pe.Message, "OK");
                            return;
                        }
                        catch (Exception ex)
                        {
                            Crashes.TrackError(ex);
                            HideLoading();
                            var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                            await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                            return;
                        }

                    }

                    // The e-mail format is checked after the duplicate lookups, so a malformed
                    // address still costs two server queries. For a signed-in user the field may
                    // be blank, and it is still tested here.
                    if (!Regex.Match(_emailEntry.Text.Trim(), @"^[\w!#$%&'*+\-/=?\^_`{|}~]+(\.[\w!#$%&'*+\-/=?\^_`{|}~]+)*@((([\w]+([-\w]*[\w]+)*\.)+[a-zA-Z]+)|((([01]?[0-9]{1,2}|2[0-4][0-9]|25[0-5]).){3}[01]?[0-9]{1,2}|2[0-4][0-9]|25[0-5]))\z").Success)
                    {
                        HideLoading();
                        await DisplayAlert("Warning", $"{_emailEntry.Text} is not a valid e-mail address!", "OK");
                        return;
                    }

                    if (ParseUser.CurrentUser != null)
                    {
                        try
                        {
                            // The stored phone is the picker's dial code joined to the trimmed
                            // number. If no code is selected, the null-conditional gives null and
                            // only the number is stored.
                            var newPhoneNumber = _phonePicker.SelectedItem?.ToString() + _mobileEntry.Text.Trim();
                            ParseUser.CurrentUser["PhoneNumber"] = newPhoneNumber;
                            ParseUser.CurrentUser["Designation"] = TitlePicker.SelectedItem;
                            ParseUser.CurrentUser["FirstName"] = MyDevice.FirstCharToUpper(_firstNameEntry.Text.Trim());
                            ParseUser.CurrentUser["LastName"] = MyDevice.FirstCharToUpper(_lastNameEntry.Text.Trim());
                            ParseUser.CurrentUser["BirthDate"] = birthDate;

                            // The profile is saved before the address phone is updated, both
                            // remotely and locally. If a later step throws, the user record
                            // already holds the new number.
                            await ParseUser.CurrentUser.SaveAsync();
                            await AddressModel.UpdatePhoneNumber(newPhoneNumber);
                            AddressClassFunctions.UpdateLocalPhoneNumber(newPhoneNumber);
                        }
                        catch (ParseException pe)
                        {
                            Crashes.TrackError(pe);
                            HideLoading();
                            await DisplayAlert("Error", pe.Message, "OK");
                            return;
                        }
                        catch (Exception ex)
                        {
                            Crashes.TrackError(ex);
                            HideLoading();
                            var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                            await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                            return;
                        }


                        MyDevice.mCartLayout?.SetUser();
                        HideLoading();
                        rootPage.LoadSettingsPage();
                        return;
                    }

                    // Analytics are logged before SignUpAsync, so a sign-up that later fails is
                    // still counted. When no birth date was given, age is the current year minus
                    // 1, because MinValue has year 1.
                    DependencyService.Get<IAnalytics>().LogFabricSignUp("mobileregistration", true);
                    DependencyService.Get<IAnalytics>().LogFireBase("Sign_Up", new Dictionary<string, object>
                    {{"Age", MyDevice.DubaiDateTimeNow.Year - birthDate.Year}});
                    Analytics.TrackEvent("Sign Up", new Dictionary<string, string>
                    {
                        {"Age", $"{MyDevice.DubaiDateTimeNow.Year - birthDate.Year}"}
                    });
                    // The password is trimmed here, but the match check compared the untrimmed
                    // entries.
                    var user = new ParseUser
                    {
                        Username = _emailEntry.Text.Trim(),
                        Password = _pinEntry.Text.Trim(),
                        Email = _emailEntry.Text.Trim(),
                    };
                    user["Designation"] = TitlePicker.SelectedItem;
                    user["FirstName"] = MyDevice.FirstCharToUpper(_firstNameEntry.Text.Trim());
                    user["LastName"] = MyDevice.FirstCharToUpper(_lastNameEntry.Text.Trim());
                    user["BirthDate"] = birthDate;
                    user["IsPanelUser"] = false;
                    user["PhoneNumber"] = _phonePicker.SelectedItem?.ToString() + _mobileEntry.Text.Trim();
                    user["Points"] = 0;
                    user["NewRewardUsed"] = false; 


                    try
                    {
                        await user.SignUpAsync();
                        // The state change is awaited and then CurrentUser is checked again. If it
                        // is still null, the method returns silently with no alert.
                        await AuthenticationStateChange();
                        //To check to authencation state 
                        if (ParseUser.CurrentUser == null)
                        {
                            HideLoading();
                            return;
                        }
                    }
                    catch (ParseException pe)
                    {
                        Crashes.TrackError(pe);
                        HideLoading();
                        // These account-field errors show the server's message. Every other Parse
                        // error shows the generic connection alert.
                        if (pe.Code == ParseException.ErrorCode.EmailMissing || 
                            pe.Code == ParseException.ErrorCode.UsernameMissing || 
                            pe.Code == ParseException.ErrorCode.PasswordMissing ||
                            pe.Code == ParseException.ErrorCode.UsernameTaken ||
                            pe.Code == ParseException.ErrorCode.EmailTaken ||
                            pe.Code == ParseException.ErrorCode.EmailNotFound)
                            await DisplayAlert("Error", pe.Message, "OK");
                        else
                        {
                            var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                            await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        HideLoading();
                        var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                        await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                        return;
                    }
                
                // Runs only after a successful sign-up, because every failure path above returns.
                await AddressModel.FetchAddressesAndSaveItToLocal();
                MyDevice.mCartLayout?.SetUser();
                HideLoading();
                await DisplayAlert("Success!", "You have succesfully registered", "OK");
                rootPage.OpenSignup2();
            }
            else
            {
                var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                await DisplayAlert(alert.Title, alert.Message, alert.OkText);
            }

        }

        void OnEntryFocused(Entry entry)
        {
            // Clears text that equals the placeholder, so a placeholder never counts as a value.
            if (entry.Text == entry.Placeholder)
                entry.Text = "";

            if (entry.Parent is BorderAbsoluteLayout layout)
                layout.Stroke = Color.FromHex("#118acb");


            // Shrinks the scroll view when an entry gains focus, and OnEntryUnfocused adds the
            // same amount back. The two handlers must stay paired or the height drifts.
            _mainScrollView.HeightRequest -= MyDevice.GetScaledSize(400);
        }

        void OnEntryCompleted(Entry entry)
        {


            var entryIndex = _entryList.IndexOf(entry);
            // On the last entry, completing unfocuses instead of moving on. An entry not in the
            // list gives index -1 and focuses the first entry.
            if (entryIndex + 1 == _entryList.Count)
            {
                entry.Unfocus();
                return;
            }
            _entryList[entryIndex + 1].Focus();

        }

        void OnEntryUnfocused(Entry entry)
        {
            _mainScrollView.HeightRequest += MyDevice.GetScaledSize(400);
            if (entry.Parent is BorderAbsoluteLayout layout)
                layout.Stroke = Color.FromHex("#9fa0a0");

        }

        void OnEntryTextChanged(Entry entry)
        {

            if (entry == _mobileEntry)
            {
                var entryText = _mobileEntry.Text.Trim();
                // A trimmed 15-character number is cut to 14. The length check in
                // NextButton_Clicked still allows 15, but typing cannot reach it.
                if (entryText.Length == 15)
                    _mobileEntry.Text = entryText.Remove(14);
            }

            if (entry == _emailEntry)
                _emailEntry.Text = _emailEntry.Text.ToLower();

            // Removes only the last character, so a paste far over the limit shrinks by one
            // character per TextChanged event.
            if (entry.Text.Length > _maxCharacterNumber)
                entry.Text = entry.Text.Remove(entry.Text.Length - 1);
        }

        void ChangeEmail_Clicked(object sender, EventArgs e)
        {
            rootPage.OpenChangeEmail();
        }

        void ChangePassword_Clicked(object sender, EventArgs e)
        {
            rootPage.OpenChangePassword();
        }
    }
}
