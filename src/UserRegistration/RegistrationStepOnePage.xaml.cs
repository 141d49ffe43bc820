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
using CustomizableEntry = fenravio.Common.CustomizableEntry;

namespace fenravio.UserRegistration
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationStepOnePage : IPage
    {

        private readonly int _maxCharacterNumber = 35;
        private readonly int _minimumAge = 18;

        private readonly int _minimumYearGap = 100;
        private readonly List<Entry> _entryList;
        private readonly IProgressDialog _loadingDialog;
        private bool aggreeClicked;

        private readonly ScrollView _mainScrollView;

        public RegistrationStepOnePage()
        {
            InitializeComponent();
 
            _mainScrollView = new ScrollView
            {
                HeightRequest = MyDevice.ScreenHeight - MyDevice.GetScaledSize(85),
                Orientation = ScrollOrientation.Vertical,
                Content = SubLayout
            };

            _loadingDialog = UserDialogs.Instance.Loading("Loading");

            _entryList = new List<Entry> {
                _firstNameEntry,
                _lastNameEntry,
                _mobileEntry,
                _emailEntry,
                _pinEntry,
                _confirmPinEntry
            };

            var monthNames = DateTimeFormatInfo.CurrentInfo.MonthNames;
            // Under a Thai calendar the month list is replaced with the fixed Thai names above
            // instead of the culture's own.
            if (DateTimeFormatInfo.CurrentInfo.Calendar.GetType().Name.Contains("Thai"))
            {
                monthNames = new[]
                {
                    "มกราคม", "กุมภาพันธ์", "มีนาคม", "เมษายน", "พฤษภาคม", "มิถุนายน", "กรกฎาคม", "สิงหาคม", "กันยายน", "ตุลาคม", "พฤศจิกายน", "ธันวาคม"
                };
            }
            // Only the first 12 names are used; the culture's MonthNames array has a 13th entry
            // that is empty for twelve-month calendars.
            for (var i = 0; i < 12; i++)
            {
                // Each name is cut to three characters, so the month picker's index, not its text,
                // carries the month (index 0 is January).
                _monthPicker.Items.Add(monthNames[i].Substring(0, 3));
            }

            // The picker indices are zero-based, so a stored birth month of 3 selects index 2; -1
            // leaves nothing selected.
            _monthPicker.SelectedIndex = ParseUser.CurrentUser != null && ParseUser.CurrentUser.ContainsKey("BirthDate")
                ? ParseUser.CurrentUser.Get<DateTime>("BirthDate").Month - 1
                : -1;

            // The year list runs from 100 years ago up to this year, oldest first, so the year
            // picker holds 101 entries.
            for (var i = MyDevice.DubaiDateTimeNow.Year - _minimumYearGap; i <= MyDevice.DubaiDateTimeNow.Year; i++)
            {
                _yearPicker.Items.Add(i.ToString());
            }

            // IndexOf returns -1 when the stored year falls outside the listed range, which leaves
            // the year unselected.
            _yearPicker.SelectedIndex = ParseUser.CurrentUser != null &&
                                        ParseUser.CurrentUser.ContainsKey("BirthDate")
                ? _yearPicker.Items.IndexOf(ParseUser.CurrentUser.Get<DateTime>("BirthDate").Year.ToString())
                : -1;

            // This runs after month and year are set, so a stored birth date gets a day list of
            // the right length.
            PopulateDayPicker();

            foreach (var countryCode in MyDevice.GetCountryCode())
            {
                _phonePicker.Items.Add(countryCode.AreaCode);
            }

            // The default country code is picked by position in the list returned by
            // GetCountryCode, so reordering that list changes the default.
            _phonePicker.SelectedIndex = 120;
            if (ParseUser.CurrentUser != null)
            {
                Title.Text = "Edit My Profile";
                _nextButton.Text = "Save";
                // A profile edit leaves out the PIN fields, the e-mail field and the terms
                // agreement.
                PasswordLayout.IsVisible = false;
                ConfirmPasswordLayout.IsVisible = false;
                // A missing phone number becomes an empty string, so the StartsWith loop below
                // runs without a null check.
                var phoneNumber = ParseUser.CurrentUser.ContainsKey("PhoneNumber")
                    ? ParseUser.CurrentUser.Get<string>("PhoneNumber")
                    : "";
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
                _dayPicker.SelectedItem = !ParseUser.CurrentUser.ContainsKey("BirthDate")
                    ? _dayPicker.SelectedItem
                    : ParseUser.CurrentUser.Get<DateTime>("BirthDate").Day.ToString();
                // This sets the item from a date format string, while the month list holds
                // three-letter names and the index was already set above.
                _monthPicker.SelectedItem = !ParseUser.CurrentUser.ContainsKey("BirthDate")
                    ? _monthPicker.SelectedItem
                    : ParseUser.CurrentUser.Get<DateTime>("BirthDate")
                        .ToString(DateTimeFormatInfo.InvariantInfo.MonthDayPattern.Substring(0, 3),
                            CultureInfo.InvariantCulture);
                EmailLayout.IsVisible = false;
                EditLayout.IsVisible = true;
                AgreeBorder.IsVisible = false;
                AgreeLabel.IsVisible = false;
                TermsOfUseBox.IsVisible = false;
                PrivacyPolicyBox.IsVisible = false;
                // The first area code that prefixes the stored number is split off into the
                // picker, and the rest goes into the mobile entry. Replace drops every occurrence
                // of the code, not only the leading one.
                foreach (var countryCode in MyDevice.GetCountryCode())
                {
                    if (!phoneNumber.StartsWith(countryCode.AreaCode))
                        continue;
                    _mobileEntry.Text = phoneNumber.Replace(countryCode.AreaCode, "");
                    _phonePicker.SelectedItem = countryCode.AreaCode;
                    break;
                }
            }
            // The scroll view is placed 85 scaled units down, and its height is the screen minus
            // that same offset, so the two values must change together.
            MainLayout.Children.Add(_mainScrollView,
                new Point(0, MyDevice.GetScaledSize(85)));
            Content = MainLayout;
        }

        void Agreee_Tapped(object sender, EventArgs e)
        {
            // The agree state only switches the indicator image here.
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
        /// The PIN shows in clear text only while the control is held down; releasing it hides the
        /// PIN again.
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

        private void YearPickerIndexChanged(object sender, EventArgs e)
        {
            PopulateDayPicker();
        }

        private void PopulateDayPicker()
        {
            // Until both year and month are chosen, the length of the month is unknown, so all 31
            // days are offered.
            if (_yearPicker.SelectedItem == null || _monthPicker.SelectedItem == null)
            {
                _dayPicker.Items.Clear();
                for (var i = 1; i <= 31; i++)
                {
                    _dayPicker.Items.Add(i.ToString());
                }
                return;
            }
            var month = _monthPicker.SelectedIndex + 1;
            // SelectedItem is non-null here, so a year was chosen from the list built in the
            // constructor and always parses as an integer.
            var year = int.Parse((string) _yearPicker.SelectedItem);
            // The old day index is kept before the list is cleared, because clearing resets the
            // picker's selection.
            var day = _dayPicker.SelectedIndex;
            _dayPicker.Items.Clear();
            // DaysInMonth caps the list at the real month length, e.g. 28 for February 2023 and 29
            // for February 2024, so a day past the month's end can't be picked.
            for (var i = 1; i <= DateTime.DaysInMonth(year, month); i++)
            {
                _dayPicker.Items.Add(i.ToString());
            }

            // With no day chosen yet, the stored birth day is used, or today's day as a default,
            // so the day picker always ends up with a selection.
            if (day == -1)
            {
                _dayPicker.SelectedIndex = ParseUser.CurrentUser == null
                    ? MyDevice.DubaiDateTimeNow.Day - 1
                    : ParseUser.CurrentUser.ContainsKey("BirthDate")
                        ? ParseUser.CurrentUser.Get<DateTime>("BirthDate").Day - 1
                        : MyDevice.DubaiDateTimeNow.Day - 1;
                return;
            }
            // If the old index is past the new month's end (day 31 when switching to a 30-day
            // month), assigning it is left to the picker's own range handling.
            _dayPicker.SelectedIndex = day;
        }

        private async void Back_Tapped(object sender, EventArgs e)
        {
            // Taps are ignored while a picker is focused, so the page is not left while its dialog
            // is still open.
            if (_phonePicker.IsFocused || TitlePicker.IsFocused || _dayPicker.IsFocused
                || _monthPicker.IsFocused || _yearPicker.IsFocused)
                return;
            if (ParseUser.CurrentUser != null)
                MyDevice.rootPage.LoadSettingsPage();
            else
                MyDevice.rootPage.GoToLoginPage();
        }

        protected override bool OnBackButtonPressed()
        {
            if (_phonePicker.IsFocused || TitlePicker.IsFocused || _dayPicker.IsFocused
                || _monthPicker.IsFocused || _yearPicker.IsFocused)
                return true;
            SubLayout.IsEnabled = false;
            // Back leads to settings only when the page was opened from Settings; otherwise it
            // goes to login.
            if (MyDevice.rootPage.mCurrentPageParent == "Settings")
                MyDevice.rootPage.GoBack(false);
            else
                MyDevice.rootPage.GoToLoginPage();
            // Returning true stops the platform from doing its own back navigation as well.
            return true;
        }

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
    }
}
