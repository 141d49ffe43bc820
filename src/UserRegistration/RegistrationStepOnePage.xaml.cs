/*
 * Builds a form that either registers a new Parse user or edits the signed-in user's profile,
 * depending on whether ParseUser.CurrentUser is null when the page is constructed. The constructor
 * fills the month, year, day and area-code pickers and wires focus, completion and text handlers
 * onto six entries. In edit mode it also preloads the stored fields and hides the password, email
 * and agreement controls. The month and year pickers rebuild the day list through
 * PopulateDayPicker. NextButton_Clicked validates the form in a fixed order, then either saves the
 * current user or signs up a new one; every validation failure hides the shared loading dialog
 * before its alert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Acr.UserDialogs;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using fenravio.MainViews;
using Parse;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Text.RegularExpressions;
using fenravio.Common;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Connectivity;
using static fenravio.Common.Utilities.MyDevice;
using CustomizableEntry = fenravio.Common.CustomizableEntry;

namespace fenravio.UserRegistration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationStepOnePage : IPage
    {

        /// <summary>
        /// Upper bound on characters in any of the six entries, enforced one character at a time in
        /// OnEntryTextChanged.
        /// </summary>
        private readonly int _maxCharacterNumber = 35;
        /// <summary>
        /// Users younger than this many years get a birth date of DateTime.MinValue instead of the
        /// date they picked.
        /// </summary>
        private readonly int _minimumAge = 18;

        /// <summary>
        /// The year picker reaches this many years back from the current year, giving 101 entries
        /// once the current year is included.
        /// </summary>
        private readonly int _minimumYearGap = 100;
        /// <summary>
        /// The order of this list is the order OnEntryCompleted moves focus in, and the order of
        /// the required-field checks in NextButton_Clicked, so the first empty field in it is the
        /// one named in the alert.
        /// </summary>
        private readonly List<Entry> _entryList;
        /// <summary>
        /// Created once and not shown; ShowLoading and HideLoading toggle it.
        /// </summary>
        private readonly IProgressDialog _loadingDialog;
        /// <summary>
        /// Toggled by Agreee_Tapped; sign-up stops unless it is true, while edit mode never reads
        /// it.
        /// </summary>
        private bool aggreeClicked;

        private readonly ScrollView _mainScrollView;

        public RegistrationStepOnePage()
        {
            InitializeComponent();
 
            // The height leaves room for the 85-unit header, since the scroll view is placed at
            // that y offset on MainLayout at the end of the constructor.
            _mainScrollView = new ScrollView
            {
                HeightRequest = MyDevice.ScreenHeight - MyDevice.GetScaledSize(85),
                Orientation = ScrollOrientation.Vertical,
                Content = SubLayout
            };

            // Built with no cancel action and the final false keeps it hidden until ShowLoading.
            _loadingDialog = UserDialogs.Instance.Loading("Loading", null, null, false);

            _entryList = new List<Entry> {
                _firstNameEntry,
                _lastNameEntry,
                _mobileEntry,
                _emailEntry,
                _pinEntry,
                _confirmPinEntry
            };
            // Each lambda captures its own entry, so the handlers know which field raised the
            // event without inspecting sender.
            foreach (var entry in _entryList)
            {
                entry.Focused += (sender, e) => OnEntryFocused(entry);
                entry.Completed += (sender, e) => OnEntryCompleted(entry);
                entry.Unfocused += (sender, e) => OnEntryUnfocused(entry);
                entry.TextChanged += (sender, e) => OnEntryTextChanged(entry);
            }

            // Names come from the current culture; when the culture's calendar type name contains
            // Thai, a fixed list of twelve names replaces them.
            var monthNames = DateTimeFormatInfo.CurrentInfo.MonthNames;
            if (DateTimeFormatInfo.CurrentInfo.Calendar.GetType().Name.Contains("Thai"))
            {
                monthNames = new[]
                {
                    "มกราคม", "กุมภาพันธ์", "มีนาคม", "เมษายน", "พฤษภาคม", "มิถุนายน", "กรกฎาคม", "สิงหาคม", "กันยายน", "ตุลาคม", "พฤศจิกายน", "ธันวาคม"
                };
            }
            for (var i = 0; i < 12; i++)
            {
                // Each name is cut to at most three characters, so the month picker's index, not its
                // text, carries the month (index 0 is January).
                _monthPicker.Items.Add(monthNames[i].Substring(0, Math.Min(3, monthNames[i].Length)));
            }

            // The index is the stored birth month minus one, e.g. month 3 selects index 2; -1
            // leaves the picker unselected for new users.
            _monthPicker.SelectedIndex = ParseUser.CurrentUser != null && ParseUser.CurrentUser.ContainsKey("BirthDate")
                ? ParseUser.CurrentUser.Get<DateTime>("BirthDate").Month - 1
                : -1;

            // Years ascend, so index 0 is the current year minus 100 and the last index is the
            // current year.
            for (var i = MyDevice.DubaiDateTimeNow.Year - _minimumYearGap; i <= MyDevice.DubaiDateTimeNow.Year; i++)
            {
                _yearPicker.Items.Add(i.ToString());
            }

            // The stored year is looked up by its text; a year outside the range gives IndexOf -1
            // and leaves the picker unselected.
            _yearPicker.SelectedIndex = ParseUser.CurrentUser != null &&
                                        ParseUser.CurrentUser.ContainsKey("BirthDate")
                ? _yearPicker.Items.IndexOf(ParseUser.CurrentUser.Get<DateTime>("BirthDate").Year.ToString())
                : -1;

            // Runs after month and year are set so the day list matches the chosen month's length.
            PopulateDayPicker();

            foreach (var countryCode in MyDevice.GetCountryCode())
            {
                _phonePicker.Items.Add(countryCode.AreaCode);
            }

            // Default area code chosen by position in GetCountryCode's list; edit mode replaces it
            // below when the stored number starts with a listed area code.
            _phonePicker.SelectedIndex = 120;
            if (ParseUser.CurrentUser != null)
            {
                Title.Text = "Edit My Profile";
                _nextButton.Text = "Save";
                PasswordLayout.IsVisible = false;
                ConfirmPasswordLayout.IsVisible = false;
                // Missing fields fall back to empty strings so these lookups never hand null to
                // the entries.
                var phoneNumber = ParseUser.CurrentUser.ContainsKey("PhoneNumber")
                    ? ParseUser.CurrentUser.Get<string>("PhoneNumber")
                    : "";
                // The email entry is filled even though its layout is hidden, so the e-mail
                // pattern check in NextButton_Clicked still runs on the stored address.
                _emailEntry.Text = ParseUser.CurrentUser.Email;
                TitlePicker.SelectedItem = ParseUser.CurrentUser.ContainsKey("Designation")
                    ? ParseUser.CurrentUser.Get<string>("Designation")
                    : "";
                _firstNameEntry.Text = ParseUser.CurrentUser.ContainsKey("FirstName")
                    ? ParseUser.CurrentUser.Get<string>("FirstName")
                    : "";
                _lastNameEntry.Text = ParseUser.CurrentUser.ContainsKey("LastName")
                    ? ParseUser.CurrentUser.Get<string>("LastName")
                    : "";
                _yearPicker.SelectedItem = !ParseUser.CurrentUser.ContainsKey("BirthDate")
                    ? _yearPicker.SelectedItem
                    : ParseUser.CurrentUser.Get<DateTime>("BirthDate")
                        .ToString("yyyy", CultureInfo.InvariantCulture);
                // Day items are unpadded numbers, so Day.ToString() matches an item directly.
                _dayPicker.SelectedItem = !ParseUser.CurrentUser.ContainsKey("BirthDate")
                    ? _dayPicker.SelectedItem
                    : ParseUser.CurrentUser.Get<DateTime>("BirthDate").Day.ToString();
                // The month list holds the culture's cut names, so the item is taken from the list by
                // the stored month, as the index above.
                _monthPicker.SelectedItem = !ParseUser.CurrentUser.ContainsKey("BirthDate")
                    ? _monthPicker.SelectedItem
                    : _monthPicker.Items[ParseUser.CurrentUser.Get<DateTime>("BirthDate").Month - 1];
                EmailLayout.IsVisible = false;
                EditLayout.IsVisible = true;
                AgreeBorder.IsVisible = false;
                AgreeLabel.IsVisible = false;
                TermsOfUseBox.IsVisible = false;
                PrivacyPolicyBox.IsVisible = false;
                // The first area code in list order that prefixes the stored number wins; its text
                // is removed to leave the local part in the mobile entry.
                foreach (var countryCode in MyDevice.GetCountryCode())
                {
                    if (!phoneNumber.StartsWith(countryCode.AreaCode))
                        continue;
                    _mobileEntry.Text = phoneNumber.Replace(countryCode.AreaCode, "");
                    _phonePicker.SelectedItem = countryCode.AreaCode;
                    break;
                }
            }
            // Placed below the 85-unit header that the scroll view height was reduced by.
            MainLayout.Children.Add(_mainScrollView,
                new Point(0, MyDevice.GetScaledSize(85)));
            Content = MainLayout;
        }

        /// <summary>
        /// Each tap flips the agreement flag and swaps the filled and empty ellipse images to show
        /// its state.
        /// </summary>
        void Agreee_Tapped(object sender, EventArgs e)
        {
            aggreeClicked = !aggreeClicked;
            if (aggreeClicked)
            {
                AgreeImage.Source = "registerp_fullellipse.png";
            }
            else
            {
                AgreeImage.Source = "registerp_emptyellipse.png";
            }
        }

        void TermsOfUse_Tapped(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("http://store.example/termsofservice/index.html"));
        }
        void PrivacyPolicy_Tapped(object sender, EventArgs e)
        {
            Device.OpenUri(new Uri("http://store.example/privacypolicy/index.html"));
        }

        /// <summary>
        /// Pressing shows the PIN as plain text and releasing restores masking; the pair ending in
        /// 2 does the same for the confirmation entry.
        /// </summary>
        void ButtonVisibiltyDown1(object sender, EventArgs e)
        {
            _pinEntry.IsPassword = false;
        }

        void ButtonVisibiltyUp1(object sender, EventArgs e)
        {
            _pinEntry.IsPassword = true;
        }

        void ButtonVisibiltyDown2(object sender, EventArgs e)
        {
            _confirmPinEntry.IsPassword = false;
        }

        void ButtonVisibiltyUp2(object sender, EventArgs e)
        {
            _confirmPinEntry.IsPassword = true;
        }

        /// <summary>
        /// Rebuilds the days because the new month may have a different length.
        /// </summary>
        private void MonthPickerIndexChanged(object sender, EventArgs e)
        {
            PopulateDayPicker();

        }

        public void ShowLoading()
        {
            _loadingDialog.Show();
        }

        public void HideLoading()
        {
            _loadingDialog.Hide();
        }

        /// <summary>
        /// A year change matters for February, which has 29 days in leap years and 28 otherwise.
        /// </summary>
        private void YearPickerIndexChanged(object sender, EventArgs e)
        {
            PopulateDayPicker();
        }

        /// <summary>
        /// Rebuilds the day list and keeps the previous selection by index. Until both year and
        /// month are chosen it offers 31 days; otherwise it offers DaysInMonth for that month.
        /// </summary>
        private void PopulateDayPicker()
        {
            // Saved before the items are cleared so the same index can be put back after the
            // rebuild.
            var day = _dayPicker.SelectedIndex;
            if (_yearPicker.SelectedItem == null || _monthPicker.SelectedItem == null)
            {
                _dayPicker.Items.Clear();
                for (var i = 1; i <= 31; i++)
                {
                    _dayPicker.Items.Add(i.ToString());
                }
                _dayPicker.SelectedIndex = day;
                return;
            }
            // Picker index 0 is January, so adding one gives the calendar month.
            var month = _monthPicker.SelectedIndex + 1;
            var year = int.Parse((string) _yearPicker.SelectedItem);
            _dayPicker.Items.Clear();
            for (var i = 1; i <= DateTime.DaysInMonth(year, month); i++)
            {
                _dayPicker.Items.Add(i.ToString());
            }

            // With no prior day, new users default to today's day of month and edit mode to the
            // stored birth day, each minus one to become an index.
            if (day == -1)
            {
                _dayPicker.SelectedIndex = ParseUser.CurrentUser == null
                    ? MyDevice.DubaiDateTimeNow.Day - 1
                    : ParseUser.CurrentUser.ContainsKey("BirthDate")
                        ? ParseUser.CurrentUser.Get<DateTime>("BirthDate").Day - 1
                        : MyDevice.DubaiDateTimeNow.Day - 1;
                return;
            }
            _dayPicker.SelectedIndex = day;
        }

        /// <summary>
        /// Ignored while any picker is focused, so a tap meant to close a picker does not leave the
        /// page; signed-in users return to settings, others to login.
        /// </summary>
        private async void Back_Tapped(object sender, EventArgs e)
        {
            if (_phonePicker.IsFocused || TitlePicker.IsFocused || _dayPicker.IsFocused
                || _monthPicker.IsFocused || _yearPicker.IsFocused)
                return;
            if (ParseUser.CurrentUser != null)
                MyDevice.rootPage.LoadSettingsPage();
            else
                MyDevice.rootPage.GoToLoginPage();
        }

        /// <summary>
        /// Returning true in every case consumes the hardware back press because the page navigates
        /// itself. Here the destination depends on the recorded parent page name rather than on
        /// sign-in state, and SubLayout is disabled first to block input during navigation.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (_phonePicker.IsFocused || TitlePicker.IsFocused || _dayPicker.IsFocused
                || _monthPicker.IsFocused || _yearPicker.IsFocused)
                return true;
            SubLayout.IsEnabled = false;
            if (MyDevice.rootPage.mCurrentPageParent == "Settings")
                MyDevice.rootPage.GoBack(false);
            else
                MyDevice.rootPage.GoToLoginPage();
            return true;
        }

        /// <summary>
        /// Same picker guard and destinations as Back_Tapped, but SubLayout is disabled before
        /// navigating.
        /// </summary>
        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (_phonePicker.IsFocused || TitlePicker.IsFocused || _dayPicker.IsFocused
                || _monthPicker.IsFocused || _yearPicker.IsFocused)
                return;
            SubLayout.IsEnabled = false;
            if (ParseUser.CurrentUser != null)
                MyDevice.rootPage.LoadSettingsPage();
            else
                MyDevice.rootPage.GoToLoginPage();
        }

        async void NextButton_Clicked(object sender, EventArgs e)
        {
            // When offline, none of the form is checked and only the connection alert is shown.
            if (CrossConnectivity.Current.IsConnected)
            {
                ShowLoading();
                if (TitlePicker.SelectedIndex < 0)
                {
                    HideLoading();
                    await DisplayAlert("Warning", "Please enter title!", "OK");
                    return;
                }
                // In edit mode the PIN, confirmation and email entries are exempt; any other blank
                // or whitespace entry stops the flow with an alert naming its placeholder.
                foreach (var child in _entryList)
                {
                    if ((ParseUser.CurrentUser != null && (child == _pinEntry || child == _confirmPinEntry || child == _emailEntry) || !string.IsNullOrWhiteSpace(child.Text)))
                        continue;

                    HideLoading();
                    await DisplayAlert("Warning", $"Please enter {child.Placeholder}", "OK");
                    return;
                }

                DateTime birthDate;
                // If any date picker is unchosen, the stored birth date becomes MinValue.
                if (_yearPicker.SelectedIndex == -1 || _monthPicker.SelectedIndex == -1 || _dayPicker.SelectedIndex == -1)
                    birthDate = DateTime.MinValue;
                else
                {
                    // Built from the picker indices, e.g. month index 2 and day index 6 give
                    // -03-07, then parsed with a fixed invariant format so the culture's calendar
                    // does not affect it.
                    var birthDateString = $"{_yearPicker.Items[_yearPicker.SelectedIndex]}-{_monthPicker.SelectedIndex + 1:00}-{_dayPicker.SelectedIndex + 1:00}";
                    birthDate = DateTime.ParseExact(birthDateString, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture);
                }

                var nowDate = MyDevice.DubaiDateTimeNow;
                // AddYears(-18) is the cutoff; a birth date on or after it is replaced by MinValue
                // rather than rejected, so registration continues.
                if (nowDate.AddYears(-_minimumAge) <= birthDate)
                    birthDate = DateTime.MinValue;
                // Compared before trimming, while sign-up later stores the trimmed PIN.
                if (_pinEntry.Text != _confirmPinEntry.Text)
                {
                    HideLoading();
                    await DisplayAlert("Warning", "Your password doesn't match. Please check your password!", "OK");
                    return;
                }

                // Measures the untrimmed text; OnEntryTextChanged has already cut a trimmed
                // 15-character entry to 14.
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
                            // Checks run in order: agreement, then a user whose username equals
                            // the typed email, then a user with the same area code plus trimmed
                            // mobile. Each CountAsync is a server round trip.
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
                            else if (await ParseUser.Query.WhereEqualTo("PhoneNumber", _phonePicker.SelectedItem?.ToString() + _mobileEntry.Text.Trim()).CountAsync() != 0)
                            {
                                HideLoading();
                                await DisplayAlert("Warning", $"A user with '{_mobileEntry.Text}' phone number already exists!", "OK");
                                return;
                            }
                        }
                        catch (ParseException pe)
                        {
                            // Parse errors are sent to crash tracking and their message is shown
                            // as is.
                            Crashes.TrackError(pe);
                            HideLoading();
                            await DisplayAlert("Error", pe.Message, "OK");
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is reported as a connection problem.
                            Crashes.TrackError(ex);
                            HideLoading();
                            var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                            await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                            return;
                        }

                    }

                    // Runs in both modes on the trimmed address; in edit mode it checks the stored
                    // email placed in the hidden entry.
                    if (!Regex.Match(_emailEntry.Text.Trim(), @"^[\w!#$%&'*+\-/=?\^_`{|}~]+(\.[\w!#$%&'*+\-/=?\^_`{|}~]+)*@((([\w]+([-\w]*[\w]+)*\.)+[a-zA-Z]+)|((([01]?[0-9]{1,2}|2[0-4][0-9]|25[0-5]).){3}[01]?[0-9]{1,2}|2[0-4][0-9]|25[0-5]))\z").Success)
                    {
                        HideLoading();
                        await DisplayAlert("Warning", $"{_emailEntry.Text} is not a valid e-mail address!", "OK");
                        return;
                    }

                    // Edit mode saves the fields to the current user, then updates the phone
                    // number on the remote addresses and then locally. A failure anywhere shows an
                    // alert and leaves the page open. On success it returns here, so everything
                    // below runs only for new users.
                    if (ParseUser.CurrentUser != null)
                    {
                        try
                        {
                            // Uses the same area code plus trimmed mobile format as the duplicate
                            // check and the sign-up record.
                            var newPhoneNumber = _phonePicker.SelectedItem?.ToString() + _mobileEntry.Text.Trim();
                            ParseUser.CurrentUser["PhoneNumber"] = newPhoneNumber;
                            ParseUser.CurrentUser["Designation"] = TitlePicker.SelectedItem;
                            ParseUser.CurrentUser["FirstName"] = MyDevice.FirstCharToUpper(_firstNameEntry.Text.Trim());
                            ParseUser.CurrentUser["LastName"] = MyDevice.FirstCharToUpper(_lastNameEntry.Text.Trim());
                            // May be MinValue when no date was picked or the user is under age.
                            ParseUser.CurrentUser["BirthDate"] = birthDate;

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


                        // Null-conditional, so a missing cart layout is skipped.
                        MyDevice.mCartLayout?.SetUser();
                        HideLoading();
                        rootPage.LoadSettingsPage();
                        return;
                    }

                    // Username and Email are both the trimmed address.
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
                    // New accounts start with zero points and both flags false.
                    user["IsPanelUser"] = false;
                    user["PhoneNumber"] = _phonePicker.SelectedItem?.ToString() + _mobileEntry.Text.Trim();
                    user["Points"] = 0;
                    user["NewRewardUsed"] = false; 


                    try
                    {
                        // SignUpAsync also signs the new user in; after AuthenticationStateChange,
                        // if no current user remains, the page hides the dialog and stops without
                        // an alert.
                        await user.SignUpAsync();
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
                        // These codes mean the input was rejected, so the server's message is
                        // shown; any other Parse code gets the connection alert.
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

                    // Analytics are logged once SignUpAsync has succeeded. When no birth date was
                    // given, age is the current year minus 1, because MinValue has year 1.
                    DependencyService.Get<IAnalytics>().LogFabricSignUp("mobileregistration", true);
                    DependencyService.Get<IAnalytics>().LogFireBase("Sign_Up", new Dictionary<string, object>
                    {{"Age", MyDevice.DubaiDateTimeNow.Year - birthDate.Year}});
                    // Sends the same age to App Center, formatted as a string.
                    Analytics.TrackEvent("Sign Up", new Dictionary<string, string>
                    {
                        {"Age", $"{MyDevice.DubaiDateTimeNow.Year - birthDate.Year}"}
                    });
                
                // Reached only after a successful sign-up: addresses are fetched and cached, the
                // cart is bound to the user, and then the second registration step opens.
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

        /// <summary>
        /// Clears text that equals the placeholder and highlights the bordered container. It also
        /// shrinks the scroll view by 400 scaled units, which OnEntryUnfocused adds back, so focus
        /// and unfocus must stay paired or the height drifts.
        /// </summary>
        void OnEntryFocused(Entry entry)
        {
            if (entry.Text == entry.Placeholder)
                entry.Text = "";

            if (entry.Parent is BorderAbsoluteLayout layout)
                layout.Stroke = Color.FromHex("#118acb");


            _mainScrollView.HeightRequest -= MyDevice.GetScaledSize(400);
        }

        /// <summary>
        /// Moves focus to the next entry in _entryList; the last one, the confirmation entry, just
        /// loses focus.
        /// </summary>
        void OnEntryCompleted(Entry entry)
        {


            var entryIndex = _entryList.IndexOf(entry);
            if (entryIndex + 1 == _entryList.Count)
            {
                entry.Unfocus();
                return;
            }
            _entryList[entryIndex + 1].Focus();

        }

        void OnEntryUnfocused(Entry entry)
        {
            // Restores the height removed in OnEntryFocused and resets the border to grey.
            _mainScrollView.HeightRequest += MyDevice.GetScaledSize(400);
            if (entry.Parent is BorderAbsoluteLayout layout)
                layout.Stroke = Color.FromHex("#9fa0a0");

        }

        /// <summary>
        /// Runs on every text change: mobile text whose trimmed length is 15 becomes its first 14
        /// characters, email is lower-cased, and any entry over 35 characters loses its last
        /// character. Setting Text can raise this handler again, so each rule must reach a value it
        /// leaves unchanged.
        /// </summary>
        void OnEntryTextChanged(Entry entry)
        {

            if (entry == _mobileEntry)
            {
                var entryText = _mobileEntry.Text.Trim();
                if (entryText.Length == 15)
                    _mobileEntry.Text = entryText.Remove(14);
            }

            if (entry == _emailEntry)
                _emailEntry.Text = _emailEntry.Text.ToLower();

            if (entry.Text.Length > _maxCharacterNumber)
                entry.Text = entry.Text.Remove(entry.Text.Length - 1);
        }

        /// <summary>
        /// Email and password are changed on separate pages because edit mode hides those fields
        /// and shows EditLayout instead.
        /// </summary>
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
