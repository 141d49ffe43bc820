/*
 * Builds and runs a Xamarin.Forms screen that does one of two things. If no Parse user is signed
 * in, it creates a new account. If one is, it edits that user's name, birth date, email, password
 * and phone number. The constructor builds every control through InitializeLayout, fixes the focus
 * order in _entryList, subscribes handlers in RegisterEvents and fills the day picker. The many
 * per-field handlers all forward to a few shared methods. Whether ParseUser.CurrentUser is null
 * decides which rows appear, how tall the scrolling content is and which save path runs. The
 * submit handler validates step by step, saves or signs up, fetches addresses and replaces the
 * main page, and both ways of leaving call UnregisterEvents first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Acr.UserDialogs;
using XLabs.Forms.Controls;

using Parse;
using Plugin.Connectivity;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

using fenravio.Common;
using fenravio.Common.Utilities;

using fenravio.Location;

using fenravio.Models.Local;
using fenravio.Models.Remote;

namespace fenravio.MainViews
{
    /// <summary>
    /// Keeps the controls as fields because layout constraints, validation and event handlers all
    /// reach the same instances after construction. The signed-in state is not stored here;
    /// ParseUser.CurrentUser is read again wherever it matters.
    /// </summary>
    public class RegisterPage : ContentPage
    {
        #region VARIABLES

        #region CONSTANTS

        /// <summary>
        /// Number of years taken off the current time in OnCreateButtonClicked. A birth date on or
        /// after that cutoff is replaced by DateTime.MinValue, which this page uses to mean no
        /// birth date.
        /// </summary>
        readonly int _minimumAge = 10;
        /// <summary>
        /// Span of the year picker. It lists the current year and the 100 years before it, 101
        /// items in all.
        /// </summary>
        readonly int _minimumYearGap = 100;

        /// <summary>
        /// Sizes in unscaled design units. Every use passes them through MyDevice.GetScaledSize, so
        /// changing one resizes every row that shares it.
        /// </summary>
        readonly Double _entryHeight = 73;
        readonly Double _entryWidth = 566;
        /// <summary>
        /// Each grey strip is this much wider than its entry and starts this much to its left. The
        /// grey therefore shows as a band in front of the text.
        /// </summary>
        readonly Double _boxViewWidth = 23;
        /// <summary>
        /// Vertical gap between rows. The new-account height formula in InitializeLayout counts it
        /// too, so changing it keeps the content height in step.
        /// </summary>
        readonly Double _entryGap = 8;

        /// <summary>
        /// Longest text any entry keeps. OnEntryTextChanged trims anything longer.
        /// </summary>
        readonly int _maxCharacterNumber = 35;

        readonly Color _registerTextColor = Color.FromRgb(141, 149, 151);
        /// <summary>
        /// Shared by the strips, the date labels and the bottom bar, so they all match.
        /// </summary>
        readonly Color _entryBackgroundColor = Color.FromRgb(238, 238, 238);

        #endregion

        #region CONTROLS

        /// <summary>
        /// Scrolling content, created in InitializeLayout. Its HeightRequest also fixes where the
        /// SUBMIT bar sits, because that bar is anchored to the layout's bottom edge.
        /// </summary>
        RelativeLayout _mainRelativeLayout;

        /// <summary>
        /// Its HeightRequest shrinks and grows by 400 scaled units as entries gain and lose focus.
        /// </summary>
        readonly ScrollView _mainScrollView;

        CustomizableEntry _firstNameEntry;
        CustomizableEntry _lastNameEntry;

        /// <summary>
        /// Each picker has a label of the same size laid over it. The label shows the chosen value
        /// and ignores touches, so taps reach the picker beneath.
        /// </summary>
        Picker _dayPicker;
        Label _dayLabel;
        Picker _monthPicker;
        Label _monthLabel;
        Picker _yearPicker;
        Label _yearLabel;

        CustomizableEntry _userNameEntry;
        CustomizableEntry _pinEntry;
        CustomizableEntry _confirmPinEntry;
        CustomizableEntry _emailEntry;
        CustomizableEntry _phoneEntry;

        Button _createButton;

        Button _checkBoxButton;
        Button _licenceAgreementButton;
        /// <summary>
        /// Its IsVisible is the only record of licence acceptance. OnCreateButtonClicked reads it
        /// for new accounts.
        /// </summary>
        Image _checkBoxTickImage;

        /// <summary>
        /// The submit handler walks this list to find empty required fields. Its order therefore
        /// also decides which missing field is reported first.
        /// </summary>
        readonly List<Entry> _entryList;

        #endregion

        #region NAVIGATION CONTROLS
        /// <summary>
        /// Root of the page. It holds the back controls at the top and the scroll view starting 85
        /// scaled units down.
        /// </summary>
        AbsoluteLayout _mainAbsoluteLayout;

        Image _backImage;
        Button _backButton;
        #endregion

        #region LOADING
        readonly IProgressDialog _loadingDialog;
        #endregion

        #endregion

        /// <summary>
        /// Order matters. InitializeLayout must run first because the entry list, RegisterEvents
        /// and the scroll view all use the controls it creates.
        /// </summary>
        public RegisterPage()
        {
            // The page draws its own back control instead of showing a navigation bar.
            NavigationPage.SetHasNavigationBar(this, false);

            // Created once and not shown yet, since the fourth argument is false. ShowLoading and
            // HideLoading reuse this one dialog for the whole submit flow.
            _loadingDialog = UserDialogs.Instance.Loading("Loading", null, null, false);

            // Device.OnPlatform takes the iOS, Android and Windows Phone values in that order, so
            // the top padding is 20 on iOS only.
            Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);

            _mainAbsoluteLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight,
            };

            // Must come before the back controls below, since it also assigns _backButton and the
            // constructor then replaces that field.
            InitializeLayout();

            _backImage = new Image
            {
                WidthRequest = MyDevice.GetScaledSize(19),
                HeightRequest = MyDevice.GetScaledSize(41),
                Source = "BackButton_Grey.png"
            };

            // Created after InitializeLayout has run, so this instance is the one placed at the
            // corner and wired to OnBackButtonClicked in RegisterEvents.
            _backButton = new Button
            {
                WidthRequest = MyDevice.GetScaledSize(85),
                HeightRequest = MyDevice.GetScaledSize(85),
                BackgroundColor = Color.Transparent,
                BorderWidth = 0
            };

            _mainAbsoluteLayout.Children.Add(_backImage, new Point(MyDevice.GetScaledSize(23), MyDevice.GetScaledSize(20)));
            // The transparent 85 by 85 button is added after the image and starts at the origin,
            // so it lies over the arrow. Taps anywhere in that square go to the button.
            _mainAbsoluteLayout.Children.Add(_backButton, new Point(0, 0));

            // Fills the screen below the 85-unit back bar, and the same offset is used when it is
            // placed.
            _mainScrollView = new ScrollView
            {
                HeightRequest = MyDevice.ScreenHeight - MyDevice.GetScaledSize(85),
                Orientation = ScrollOrientation.Vertical,
                Content = _mainRelativeLayout
            };

            // Sets the order used by Completed to move focus, the order of the fields on screen.
            // Signed-in users have no user name field.
            if (ParseUser.CurrentUser == null)
            {
                _entryList = new List<Entry>
                {
                    _firstNameEntry,
                    _lastNameEntry,
                    _userNameEntry,
                    _emailEntry,
                    _pinEntry,
                    _confirmPinEntry,
                    _phoneEntry,
                };
            }
            else
            {
                _entryList = new List<Entry>
                {
                    _firstNameEntry,
                    _lastNameEntry,
                    _emailEntry,
                    _pinEntry,
                    _confirmPinEntry,
                    _phoneEntry,
                };
            }

            // Wired before PopulateDayPicker so that setting the day index there raises
            // DayPickerIndexChanged, which fills the day label.
            RegisterEvents();

            PopulateDayPicker();

            // Added last, at the same 85-unit offset its height was reduced by, so the whole page
            // fits the screen.
            _mainAbsoluteLayout.Children.Add(_mainScrollView, new Point(0, MyDevice.GetScaledSize(85)));

            Content = _mainAbsoluteLayout;
        }

        /// <summary>
        /// Creates every control and fills it from the signed-in Parse user when there is one. It
        /// then adds each control to _mainRelativeLayout with constraints that chain each row to
        /// the row above. Rows only a new account needs are added only when ParseUser.CurrentUser
        /// is null.
        /// </summary>
        void InitializeLayout()
        {
            // Height starts at 0 and is set further down, once the sizes it is summed from exist.
            _mainRelativeLayout = new RelativeLayout
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = 0,
                BackgroundColor = Color.White,
            };

            Image headerImage = new Image
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(161),
                Source = "RegisterPage_HeaderImage.jpg"
            };

            Label newLabel = new Label
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(35),
                BackgroundColor = Color.Transparent,
                Text = "New Account",
                TextColor = Color.FromRgb(176, 181, 182),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.FontSizeMedium,
                FontAttributes = FontAttributes.Bold,
            };

            //LABELS

            Label dobAndCategoryLabel = new Label
            {
                WidthRequest = MyDevice.GetScaledSize(240),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                BackgroundColor = Color.Transparent,
                Text = "Date of birth\n(DD/MMM/YYYY)",
                TextColor = _registerTextColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.FontSizeSmall
            };

            //BOXVIEWS

            BoxView createBoxView = new BoxView
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(107),
                BackgroundColor = _entryBackgroundColor
            };

            // Seven grey strips, one behind each text entry row. Strip 2 backs the user name row
            // and is added only for new accounts.
            List<BoxView> boxViewList = new List<BoxView>();

            // Seven matches the number of text entries, including the user name field.
            for (int i = 0; i < 7; i++)
            {
                boxViewList.Add(new BoxView
                {
                    WidthRequest = MyDevice.GetScaledSize(_boxViewWidth + _entryWidth),
                    HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                    BackgroundColor = _entryBackgroundColor
                });
            }

            //ENTRIES

            _firstNameEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                TextColor = _registerTextColor,
                Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence),
                Text = ParseUser.CurrentUser == null ? "" : ParseUser.CurrentUser.Get<string>("FirstName"),
                Placeholder = "*First Name",
                PlaceholderColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                LeftPadding = 60,
            };

            // Like the first name, it is filled from the signed-in user's key or left empty for a
            // new account.
            _lastNameEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                TextColor = _registerTextColor,
                Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeSentence),
                Text = ParseUser.CurrentUser == null ? "" : ParseUser.CurrentUser.Get<string>("LastName"),
                Placeholder = "*Last Name",
                PlaceholderColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                LeftPadding = 60,
            };

            // Each date label starts with its part of the stored birth date. It stays empty when
            // there is no user or when BirthDate equals DateTime.MinValue.
            _dayLabel = new Label
            {
                WidthRequest = MyDevice.GetScaledSize(94),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                BackgroundColor = _entryBackgroundColor,
                TextColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                InputTransparent = true,
                Text = ParseUser.CurrentUser == null || ParseUser.CurrentUser.Get<DateTime>("BirthDate") == DateTime.MinValue ? "" : (ParseUser.CurrentUser.Get<DateTime>("BirthDate").Day).ToString()
            };

            // Its items are added later by PopulateDayPicker, since the number of days depends on
            // the month and year.
            _dayPicker = new Picker
            {
                WidthRequest = MyDevice.GetScaledSize(94),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                Title = "Day",
            };

            // The month text uses InvariantCulture, so it shows an English abbreviation such as
            // "Mar" even when the picker items come from another culture.
            _monthLabel = new Label
            {
                WidthRequest = MyDevice.GetScaledSize(94),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                BackgroundColor = _entryBackgroundColor,
                TextColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                InputTransparent = true,
                Text = ParseUser.CurrentUser == null || ParseUser.CurrentUser.Get<DateTime>("BirthDate") == DateTime.MinValue ? "" : (ParseUser.CurrentUser.Get<DateTime>("BirthDate").ToString("MMM", CultureInfo.InvariantCulture))
            };

            _monthPicker = new Picker
            {
                WidthRequest = base.WidthRequest = MyDevice.GetScaledSize(94),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                Title = "Month",
            };

            string[] monthsNameArray;

            // Thai calendars get fixed Thai month names; all other cultures use the current
            // culture's names. Each name is cut to its first 3 characters; a shorter name is kept
            // whole.
            if (DateTimeFormatInfo.CurrentInfo.Calendar.GetType().Name.Contains("Thai"))
            {
                monthsNameArray = new string[12] { "มกราคม", "กุมภาพันธ์", "มีนาคม", "เมษายน", "พฤษภาคม", "มิถุนายน", "กรกฎาคม", "สิงหาคม", "กันยายน", "ตุลาคม", "พฤศจิกายน", "ธันวาคม" };
            }
            else
            {
                // MonthNames has 13 entries, the last empty for 12-month calendars. The loop below
                // reads only the first 12.
                monthsNameArray = DateTimeFormatInfo.CurrentInfo.MonthNames;
            }

            for (int i = 0; i < 12; i++)
            {
                _monthPicker.Items.Add(monthsNameArray[i].Substring(0, Math.Min(3, monthsNameArray[i].Length)));
            }

            // A stored month of 3 selects index 2. This is set before RegisterEvents runs, so
            // MonthPickerIndexChanged does not fire here and the label text set above stays.
            _monthPicker.SelectedIndex = ParseUser.CurrentUser == null || ParseUser.CurrentUser.Get<DateTime>("BirthDate") == DateTime.MinValue ? -1 : ParseUser.CurrentUser.Get<DateTime>("BirthDate").Month - 1;

            _yearLabel = new Label
            {
                WidthRequest = MyDevice.GetScaledSize(141),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                BackgroundColor = _entryBackgroundColor,
                TextColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                InputTransparent = true,
                Text = ParseUser.CurrentUser == null || ParseUser.CurrentUser.Get<DateTime>("BirthDate") == DateTime.MinValue ? "" : (ParseUser.CurrentUser.Get<DateTime>("BirthDate").ToString("yyyy", CultureInfo.InvariantCulture))
            };

            // Wider than the day and month pickers because its items are four digits.
            _yearPicker = new Picker
            {
                WidthRequest = base.WidthRequest = MyDevice.GetScaledSize(141),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                Title = "Year",
            };

            // Counts up from the oldest year, so index 0 is the year 100 years back and the last
            // index is the current year.
            for (int yearNumber = MyDevice.DubaiDateTimeNow.Year - _minimumYearGap; yearNumber <= MyDevice.DubaiDateTimeNow.Year; yearNumber++)
            {
                _yearPicker.Items.Add(yearNumber.ToString());
            }
            // IndexOf returns -1 when the stored year falls outside the listed range, which leaves
            // no year selected.
            _yearPicker.SelectedIndex = ParseUser.CurrentUser == null || ParseUser.CurrentUser.Get<DateTime>("BirthDate") == DateTime.MinValue ? -1 : _yearPicker.Items.IndexOf((ParseUser.CurrentUser.Get<DateTime>("BirthDate").Year).ToString());

            // For a signed-in user this field is never added to the screen. It still holds that
            // user's name, which the update path uses to look the account up.
            _userNameEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                TextColor = _registerTextColor,
                Keyboard = Keyboard.Plain,
                Text = ParseUser.CurrentUser == null ? "" : ParseUser.CurrentUser.Username,
                Placeholder = "*UserName",
                PlaceholderColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                LeftPadding = 60,
            };

            // Both password fields always start empty, even for a signed-in user. Because the
            // submit check requires them, an edit needs the password entered again.
            _pinEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                TextColor = _registerTextColor,
                Keyboard = Keyboard.Plain,
                Text = "",
                Placeholder = "*Enter Your Password",
                PlaceholderColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                LeftPadding = 60,
                IsPassword = true
            };

            _confirmPinEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                TextColor = _registerTextColor,
                Keyboard = Keyboard.Plain,
                Text = "",
                Placeholder = "*Confirm Your Password",
                PlaceholderColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                LeftPadding = 60,
                IsPassword = true
            };

            // For a signed-in user, this starts with the account's email and must still pass the
            // format check on submit.
            _emailEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                TextColor = _registerTextColor,
                Text = ParseUser.CurrentUser == null ? "" : ParseUser.CurrentUser.Email,
                Placeholder = "*Email",
                PlaceholderColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                LeftPadding = 60,
                Keyboard = Keyboard.Plain,
            };

            if (UserClassFunctions.GetUser() != null)
            {
                AddressClassFunctions.GetActiveAddress();
            }

            String phoneString = "";

            // If reading PhoneNumber throws, the error is sent to App Center Crashes and the field
            // starts empty instead of the page failing to build.
            try
            {
                phoneString = ParseUser.CurrentUser == null || !ParseUser.CurrentUser.ContainsKey("PhoneNumber") ? "" : ParseUser.CurrentUser.Get<string>("PhoneNumber");
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }

            // This is the only field with no asterisk in its placeholder. The submit check skips
            // it by matching this exact text, so changing the text would make the number required.
            _phoneEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                TextColor = _registerTextColor,
                Text = phoneString,
                Placeholder = "Mobile Number",
                PlaceholderColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                LeftPadding = 60,
                Keyboard = Keyboard.Telephone,
            };

            //BUTTONS

            Label _backRegisterPageButton = new Label
            {
                WidthRequest = MyDevice.GetScaledSize(91),
                HeightRequest = MyDevice.GetScaledSize(40),
                Text = "< Back",
                TextColor = _registerTextColor,
                BackgroundColor = Color.Transparent,
                FontSize = MyDevice.FontSizeSmall,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
            };

            _backButton = new Button()
            {
                WidthRequest = MyDevice.GetScaledSize(121),
                HeightRequest = MyDevice.GetScaledSize(60),
                BackgroundColor = Color.Transparent,
            };

            // Placed later by its own height from the bottom of _mainRelativeLayout, so its
            // position follows that layout's HeightRequest.
            _createButton = new Button
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(100),
                BackgroundColor = MyDevice.GreenColor,
                Text = "SUBMIT",
                TextColor = Color.White,
                BorderRadius = 0,
                BorderWidth = 0
            };

            Image checkBoxImage = new Image
            {
                WidthRequest = MyDevice.GetScaledSize(49),
                HeightRequest = MyDevice.GetScaledSize(49),
                Source = "Register_CheckBox.png",
            };

            // Hidden at start, so a new account begins with the licence not accepted.
            _checkBoxTickImage = new Image
            {
                WidthRequest = MyDevice.GetScaledSize(36),
                HeightRequest = MyDevice.GetScaledSize(35),
                Source = "Register_CheckBoxTick.png",
                IsVisible = false
            };

            Label _checkBoxLabel = new Label
            {
                WidthRequest = MyDevice.GetScaledSize(150),
                HeightRequest = MyDevice.GetScaledSize(49),
                Text = "I accept the ",
                TextColor = _registerTextColor,
                BackgroundColor = Color.Transparent,
                FontSize = MyDevice.FontSizeSmall,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.End,
            };

            //ExtendedLabel

            ExtendedLabel licenceAgreementLabel = new ExtendedLabel
            {
                IsUnderline = true,
                WidthRequest = MyDevice.GetScaledSize(400),
                HeightRequest = MyDevice.GetScaledSize(49),
                Text = "End User Licence Agreement",
                TextColor = _registerTextColor,
                BackgroundColor = Color.Transparent,
                FontSize = MyDevice.FontSizeSmall,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };

            // Both transparent buttons copy the size of the image or label they cover. Each is
            // added after that control at the same position, so it catches taps on it.
            _checkBoxButton = new Button
            {
                WidthRequest = checkBoxImage.WidthRequest,
                HeightRequest = checkBoxImage.HeightRequest,
                BackgroundColor = Color.Transparent,
                BorderRadius = 0,
                BorderWidth = 0
            };

            _licenceAgreementButton = new Button
            {
                WidthRequest = licenceAgreementLabel.WidthRequest,
                HeightRequest = licenceAgreementLabel.HeightRequest,
                BackgroundColor = Color.Transparent,
                BorderRadius = 0,
                BorderWidth = 0,
            };

            //TO CALCULATE THE HEIGHT
            if (ParseUser.CurrentUser == null)
            {
                // Sums the header, a 77-unit top allowance, seven rows of entry height with eleven
                // gaps, the check box row, 40 units below it and the bottom bar. Since the bottom
                // bar is placed from this height, the sum also decides where SUBMIT sits and how
                // far the page scrolls.
                double calculatedHeight = MyDevice.GetScaledSize(77) + MyDevice.GetScaledSize(_entryHeight) * 7 + MyDevice.GetScaledSize(_entryGap) * 11 + _checkBoxButton.HeightRequest + MyDevice.GetScaledSize(40) + createBoxView.HeightRequest + headerImage.HeightRequest;

                _mainRelativeLayout.HeightRequest = calculatedHeight;
            }
            else //TO CALCULATE THE HEIGHT
            {
                // A signed-in user gets exactly the visible area below the back bar. Nothing
                // scrolls, and SUBMIT sits at the bottom of the screen.
                _mainRelativeLayout.HeightRequest = MyDevice.ScreenHeight - MyDevice.GetScaledSize(85);
            }

            //REGISTER ELEMENTS TO MAIN RL

            _mainRelativeLayout.Children.Add(headerImage,
                                     Constraint.Constant(0),
                                     Constraint.Constant(0));

            // The first strip starts 23 units left of its entry, at 51 minus 23, which is 28
            // scaled units. It sits one gap below the header.
            _mainRelativeLayout.Children.Add(boxViewList[0],
                                     Constraint.Constant(MyDevice.GetScaledSize(51 - _boxViewWidth)),
                                     Constraint.Constant(headerImage.HeightRequest + MyDevice.GetScaledSize(_entryGap)));

            _mainRelativeLayout.Children.Add(_firstNameEntry,
                                     Constraint.Constant(MyDevice.GetScaledSize(51)),
                                     Constraint.Constant(headerImage.HeightRequest + MyDevice.GetScaledSize(_entryGap)));

            // From here on, each row takes its x and y from the row above through RelativeToView.
            // Moving or resizing one row moves every row beneath it.
            _mainRelativeLayout.Children.Add(boxViewList[1],
                                     Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left - MyDevice.GetScaledSize(_boxViewWidth)),
                                     Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));

            _mainRelativeLayout.Children.Add(_lastNameEntry,
                                     Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left),
                                     Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));

            // The date row is right-aligned: the year picker's right edge matches the last name
            // entry's right edge. Month and day then go leftward, each with a 10-unit gap.
            _mainRelativeLayout.Children.Add(_yearPicker,
                                     Constraint.RelativeToView(_lastNameEntry, (parent, sibling) => sibling.Bounds.Right - _yearPicker.WidthRequest),
                                     Constraint.RelativeToView(_lastNameEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));

            // Each label is added after its picker at the same position, so it is drawn on top and
            // shows the value.
            _mainRelativeLayout.Children.Add(_yearLabel,
                                     Constraint.RelativeToView(_yearPicker, (parent, sibling) => sibling.Bounds.Left),
                                     Constraint.RelativeToView(_yearPicker, (parent, sibling) => sibling.Bounds.Top));

            _mainRelativeLayout.Children.Add(_monthPicker,
                                     Constraint.RelativeToView(_yearPicker, (parent, sibling) => sibling.Bounds.Left - (MyDevice.GetScaledSize(10) + _monthPicker.WidthRequest)),
                                     Constraint.RelativeToView(_yearPicker, (parent, sibling) => sibling.Bounds.Top));

            _mainRelativeLayout.Children.Add(_monthLabel,
                                     Constraint.RelativeToView(_monthPicker, (parent, sibling) => sibling.Bounds.Left),
                                     Constraint.RelativeToView(_monthPicker, (parent, sibling) => sibling.Bounds.Top));

            _mainRelativeLayout.Children.Add(_dayPicker,
                                 Constraint.RelativeToView(_monthPicker, (parent, sibling) => sibling.Bounds.Left - (MyDevice.GetScaledSize(10) + _dayPicker.WidthRequest)),
                                 Constraint.RelativeToView(_monthPicker, (parent, sibling) => sibling.Bounds.Top));

            _mainRelativeLayout.Children.Add(_dayLabel,
                                 Constraint.RelativeToView(_dayPicker, (parent, sibling) => sibling.Bounds.Left),
                                 Constraint.RelativeToView(_dayPicker, (parent, sibling) => sibling.Bounds.Top));

            // Only a new account gets the user name row, directly under the date row.
            if (ParseUser.CurrentUser == null)
            {
                _mainRelativeLayout.Children.Add(boxViewList[2],
                                         Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left - MyDevice.GetScaledSize(_boxViewWidth)),
                                         Constraint.RelativeToView(_dayPicker, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));
                _mainRelativeLayout.Children.Add(_userNameEntry,
                                         Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left),
                                         Constraint.RelativeToView(_dayPicker, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));
            }

            if (ParseUser.CurrentUser == null)
            {
                _mainRelativeLayout.Children.Add(boxViewList[3],
                                         Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left - MyDevice.GetScaledSize(_boxViewWidth)),
                                         Constraint.RelativeToView(_userNameEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));
                _mainRelativeLayout.Children.Add(_emailEntry,
                                         Constraint.RelativeToView(_userNameEntry, (parent, sibling) => sibling.Bounds.Left),
                                         Constraint.RelativeToView(_userNameEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));
            }
            else
            {
                // For a signed-in user, strip 3 and the email field move up under the date row
                // into the user name row's place. The rows below follow through their constraints.
                _mainRelativeLayout.Children.Add(boxViewList[3],
                                         Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left - MyDevice.GetScaledSize(_boxViewWidth)),
                                         Constraint.RelativeToView(_dayPicker, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));
                _mainRelativeLayout.Children.Add(_emailEntry,
                                         Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left),
                                         Constraint.RelativeToView(_dayPicker, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));
            }

            _mainRelativeLayout.Children.Add(boxViewList[4],
                                     Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left - MyDevice.GetScaledSize(_boxViewWidth)),
                                     Constraint.RelativeToView(_emailEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));
            _mainRelativeLayout.Children.Add(_pinEntry,
                                     Constraint.RelativeToView(_emailEntry, (parent, sibling) => sibling.Bounds.Left),
                                     Constraint.RelativeToView(_emailEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));

            _mainRelativeLayout.Children.Add(boxViewList[5],
                                     Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left - MyDevice.GetScaledSize(_boxViewWidth)),
                                     Constraint.RelativeToView(_pinEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));
            _mainRelativeLayout.Children.Add(_confirmPinEntry,
                                     Constraint.RelativeToView(_pinEntry, (parent, sibling) => sibling.Bounds.Left),
                                     Constraint.RelativeToView(_pinEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));

            _mainRelativeLayout.Children.Add(boxViewList[6],
                                     Constraint.RelativeToView(_firstNameEntry, (parent, sibling) => sibling.Bounds.Left - MyDevice.GetScaledSize(_boxViewWidth)),
                                     Constraint.RelativeToView(_confirmPinEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));
            _mainRelativeLayout.Children.Add(_phoneEntry,
                                     Constraint.RelativeToView(_confirmPinEntry, (parent, sibling) => sibling.Bounds.Left),
                                     Constraint.RelativeToView(_confirmPinEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));

            // The check box and tick are laid out only for new accounts. The tick sits 5 and 6
            // units inside the box.
            if (ParseUser.CurrentUser == null)
            {
                _mainRelativeLayout.Children.Add(checkBoxImage,
                                     Constraint.RelativeToView(_phoneEntry, (parent, sibling) => sibling.Bounds.Left),
                                     Constraint.RelativeToView(_phoneEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(25)));

                _mainRelativeLayout.Children.Add(_checkBoxTickImage,
                                     Constraint.RelativeToView(checkBoxImage, (parent, sibling) => sibling.Bounds.Left + MyDevice.GetScaledSize(5)),
                                     Constraint.RelativeToView(checkBoxImage, (parent, sibling) => sibling.Bounds.Top + MyDevice.GetScaledSize(6)));
            }

            // Shares the date row, at the left under the last name field, to the left of the day
            // picker.
            _mainRelativeLayout.Children.Add(dobAndCategoryLabel,
                                     Constraint.RelativeToView(_lastNameEntry, (parent, sibling) => sibling.Bounds.Left),
                                     Constraint.RelativeToView(_lastNameEntry, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap)));

            // Both bottom controls are placed at the layout's own bottom edge minus their height.
            // The SUBMIT button lies over the grey bar, and both follow the HeightRequest set
            // above.
            _mainRelativeLayout.Children.Add(createBoxView,
                                     Constraint.Constant(0),
                                     Constraint.RelativeToView(_mainRelativeLayout, (parent, sibling) => sibling.Bounds.Bottom - createBoxView.HeightRequest));

            _mainRelativeLayout.Children.Add(_createButton,
                                     Constraint.Constant(MyDevice.GetScaledSize(0)),
                                     Constraint.RelativeToView(_mainRelativeLayout, (parent, sibling) => sibling.Bounds.Bottom - _createButton.HeightRequest));

            if (ParseUser.CurrentUser == null)
            {
                _mainRelativeLayout.Children.Add(_checkBoxLabel,
                                         Constraint.RelativeToView(checkBoxImage, (parent, sibling) => sibling.Bounds.Right + MyDevice.GetScaledSize(10)),
                                         Constraint.RelativeToView(checkBoxImage, (parent, sibling) => sibling.Bounds.Top));

                _mainRelativeLayout.Children.Add(_checkBoxButton,
                                         Constraint.RelativeToView(checkBoxImage, (parent, sibling) => sibling.Bounds.Left),
                                         Constraint.RelativeToView(checkBoxImage, (parent, sibling) => sibling.Bounds.Top));

                _mainRelativeLayout.Children.Add(licenceAgreementLabel,
                                         Constraint.RelativeToView(_checkBoxLabel, (parent, sibling) => sibling.Bounds.Right + MyDevice.GetScaledSize(5)),
                                         Constraint.RelativeToView(_checkBoxLabel, (parent, sibling) => sibling.Bounds.Top));

                _mainRelativeLayout.Children.Add(_licenceAgreementButton,
                                         Constraint.RelativeToView(licenceAgreementLabel, (parent, sibling) => sibling.Bounds.Left),
                                         Constraint.RelativeToView(licenceAgreementLabel, (parent, sibling) => sibling.Bounds.Top));

            }
        }

        /// <summary>
        /// Wires each entry's Focused, Unfocused, Completed and TextChanged events, the three
        /// pickers and the four buttons to named methods. Named methods let UnregisterEvents remove
        /// the very same delegates.
        /// </summary>
        void RegisterEvents()
        {
            _firstNameEntry.Focused += FirstNameEntryFocused;
            _lastNameEntry.Focused += LastNameEntryFocused;
            _userNameEntry.Focused += UserNameEntryFocused;
            _pinEntry.Focused += PinEntryFocused;
            _confirmPinEntry.Focused += ConfirmPinEntryFocused;
            _phoneEntry.Focused += PhoneEntryFocused;
            _emailEntry.Focused += EmailEntryFocused;

            _firstNameEntry.Unfocused += FirstNameEntryUnfocused;
            _lastNameEntry.Unfocused += LastNameEntryUnfocused;
            _userNameEntry.Unfocused += UserNameEntryUnfocused;
            _pinEntry.Unfocused += PinEntryUnfocused;
            _confirmPinEntry.Unfocused += ConfirmPinEntryUnfocused;
            _phoneEntry.Unfocused += PhoneEntryUnfocused;
            _emailEntry.Unfocused += EmailEntryUnfocused;

            _firstNameEntry.Completed += FirstNameEntryCompleted;
            _lastNameEntry.Completed += LastNameEntryCompleted;
            _userNameEntry.Completed += UserNameEntryCompleted;
            _pinEntry.Completed += PinEntryCompleted;
            _confirmPinEntry.Completed += ConfirmPinEntryCompleted;
            _phoneEntry.Completed += PhoneEntryCompleted;
            _emailEntry.Completed += EmailEntryCompleted;

            _firstNameEntry.TextChanged += FirstNameEntryTextChanged;
            _lastNameEntry.TextChanged += LastNameEntryTextChanged;
            _userNameEntry.TextChanged += UserNameEntryTextChanged;
            _pinEntry.TextChanged += PinEntryTextChanged;
            _confirmPinEntry.TextChanged += ConfirmPinEntryTextChanged;
            _phoneEntry.TextChanged += PhoneEntryTextChanged;
            _emailEntry.TextChanged += EmailEntryTextChanged;

            _dayPicker.SelectedIndexChanged += DayPickerIndexChanged;
            _monthPicker.SelectedIndexChanged += MonthPickerIndexChanged;
            _yearPicker.SelectedIndexChanged += YearPickerIndexChanged;

            _createButton.Clicked += OnCreateButtonClicked;
            _backButton.Clicked += OnBackButtonClicked;
            _checkBoxButton.Clicked += OnCheckBoxButtonClicked;
            _licenceAgreementButton.Clicked += OnLicenseAgreementButtonClicked;
        }

        /// <summary>
        /// Removes the entry, picker, check box and licence button handlers added by
        /// RegisterEvents. GoBack and NavigateToRootPage call it before the page is left.
        /// </summary>
        void UnregisterEvents()
        {
            _firstNameEntry.Focused -= FirstNameEntryFocused;
            _lastNameEntry.Focused -= LastNameEntryFocused;
            _userNameEntry.Focused -= UserNameEntryFocused;
            _pinEntry.Focused -= PinEntryFocused;
            _confirmPinEntry.Focused -= ConfirmPinEntryFocused;
            _phoneEntry.Focused -= PhoneEntryFocused;
            _emailEntry.Focused -= EmailEntryFocused;

            _firstNameEntry.Unfocused -= FirstNameEntryUnfocused;
            _lastNameEntry.Unfocused -= LastNameEntryUnfocused;
            _userNameEntry.Unfocused -= UserNameEntryUnfocused;
            _pinEntry.Unfocused -= PinEntryUnfocused;
            _confirmPinEntry.Unfocused -= ConfirmPinEntryUnfocused;
            _phoneEntry.Unfocused -= PhoneEntryUnfocused;
            _emailEntry.Unfocused -= EmailEntryUnfocused;

            _firstNameEntry.Completed -= FirstNameEntryCompleted;
            _lastNameEntry.Completed -= LastNameEntryCompleted;
            _userNameEntry.Completed -= UserNameEntryCompleted;
            _pinEntry.Completed -= PinEntryCompleted;
            _confirmPinEntry.Completed -= ConfirmPinEntryCompleted;
            _phoneEntry.Completed -= PhoneEntryCompleted;
            _emailEntry.Completed -= EmailEntryCompleted;

            _firstNameEntry.TextChanged -= FirstNameEntryTextChanged;
            _lastNameEntry.TextChanged -= LastNameEntryTextChanged;
            _userNameEntry.TextChanged -= UserNameEntryTextChanged;
            _pinEntry.TextChanged -= PinEntryTextChanged;
            _confirmPinEntry.TextChanged -= ConfirmPinEntryTextChanged;
            _phoneEntry.TextChanged -= PhoneEntryTextChanged;
            _emailEntry.TextChanged -= EmailEntryTextChanged;

            _dayPicker.SelectedIndexChanged -= DayPickerIndexChanged;
            _monthPicker.SelectedIndexChanged -= MonthPickerIndexChanged;
            _yearPicker.SelectedIndexChanged -= YearPickerIndexChanged;

            _checkBoxButton.Clicked -= OnCheckBoxButtonClicked;
            _licenceAgreementButton.Clicked -= OnLicenseAgreementButtonClicked;
        }

        #region NAVIGATION REGION
        void OnBackButtonClicked(Object sender, EventArgs e)
        {
            GoBack();
        }

        /// <summary>
        /// Returning true marks the hardware back press as handled, so the default navigation does
        /// not also run after GoBack.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            GoBack();

            return true;
        }
        #endregion

        void OnLicenseAgreementButtonClicked(object sender, EventArgs e)
        {
        }

        void OnCheckBoxButtonClicked(object sender, EventArgs e)
        {
            _checkBoxTickImage.IsVisible = !_checkBoxTickImage.IsVisible;
        }

        /// <summary>
        /// Runs checks in this order: connectivity, required fields, password match, birth date,
        /// user name uniqueness for new accounts, email format and licence acceptance for new
        /// accounts. It then updates or signs up the user. The first failed check ends the method,
        /// and every early return hides the loading dialog before its alert.
        /// </summary>
        async void OnCreateButtonClicked(Object sender, EventArgs e)
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                ShowLoading();
                foreach (Entry entry in _entryList)
                {
                    // An entry counts as empty when it is blank, only whitespace, or showing its
                    // placeholder as text. An empty Last Name gives "Please enter your *Last Name
                    // to create your account!".
                    if (entry.Placeholder != "Mobile Number" && (entry.Text == entry.Placeholder || String.IsNullOrWhiteSpace(entry.Text)))
                    {
                        HideLoading();

                        // For the password fields, the lower-cased placeholder already reads as an
                        // instruction, giving "Please *enter your password to create your
                        // account!".
                        if (entry == _pinEntry || entry == _confirmPinEntry)
                        {
                            await DisplayAlert("Warning", string.Format("Please {0} to create your account!", entry.Placeholder.ToLower()), "OK");

                            return;
                        }
                        await DisplayAlert("Warning", string.Format("Please enter your {0} to create your account!", entry.Placeholder), "OK");
                        return;
                    }
                }
                // Compared as typed, before the Trim applied when saving.
                if (_pinEntry.Text != _confirmPinEntry.Text)
                {
                    HideLoading();
                    await DisplayAlert("Warning", "Your password doesn't match.Please check your password!", "OK");

                    return;
                }

                DateTime birthDate;

                // Any picker without a selection means no birth date, which is stored as
                // DateTime.MinValue.
                if (_yearPicker.SelectedIndex == -1 || _monthPicker.SelectedIndex == -1 || _dayPicker.SelectedIndex == -1)
                {
                    birthDate = DateTime.MinValue;
                }
                else
                {
                    // Joins the year item with the month and day indexes plus one, padded to two
                    // digits. Month index 2 and day index 4 give "-03-05" after the year.
                    string birthDateString = string.Format("{0}-{1:00}-{2:00}", _yearPicker.Items[_yearPicker.SelectedIndex], _monthPicker.SelectedIndex + 1, _dayPicker.SelectedIndex + 1);

                    // ParseExact with the invariant culture reads these digits the same way
                    // whatever the device's culture or calendar.
                    birthDate = DateTime.ParseExact(birthDateString, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                }

                var dateTimeNow = MyDevice.DubaiDateTimeNow;

                // The cutoff is the current time minus _minimumAge, which is 10 years.
                DateTime dateTime = dateTimeNow.AddYears(-_minimumAge);

                // A birth date at or after the cutoff means the user is under 10. It is not saved
                // and becomes DateTime.MinValue, the same as no birth date.
                if (dateTime <= birthDate)
                {
                    birthDate = DateTime.MinValue;
                }

                if (ParseUser.CurrentUser == null)
                {
                    try
                    {
                        // Counts users whose user name equals the entry text. Any nonzero count
                        // stops the flow with a warning before sign-up is tried.
                        var userCheck = await ParseUser.Query.WhereEqualTo("username", _userNameEntry.Text).CountAsync();

                        if (userCheck != 0)
                        {
                            HideLoading();

                            await DisplayAlert("Warning", string.Format("A user with '{0}' username exists!", _userNameEntry.Text), "OK");

                            return;
                        }
                    }
                    catch (ParseException ex)
                    {
                        // ParseException is caught first so its own message is shown. Any other
                        // failure falls to the next catch and shows the generic connection alert.
                        Crashes.TrackError(ex);

                        HideLoading();

                        await DisplayAlert("Error", ex.Message, "OK");

                        return;
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);

                        HideLoading();

                        AlertClass connectionAlert = AlertModel.GetAlert(AlertType.Connection_Alert);
                        await DisplayAlert(connectionAlert.Title, connectionAlert.Message, connectionAlert.OkText);

                        return;
                    }
                }

                // The email must be word characters, dots and hyphens, then @, then a part of word
                // characters and hyphens. One or more dot-parts of at least two word characters
                // each must follow. Text ending in a one-character part after the last dot fails.
                if (!Regex.Match(_emailEntry.Text.Trim(), @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$").Success)
                {
                    HideLoading();

                    await DisplayAlert("Warning", string.Format("{0} is not a valid e-mail address!", _emailEntry.Text), "OK");
                    return;
                }

                if (ParseUser.CurrentUser == null)
                {
                    // Acceptance is read straight from the tick image's visibility.
                    if (!_checkBoxTickImage.IsVisible)
                    {
                        HideLoading();

                        await DisplayAlert("Warning", "You have to read and accept the licence agreement before registering!", "OK");
                        return;
                    }
                }

                if (ParseUser.CurrentUser != null)
                {
                    try
                    {
                        // Looks the account up by the user name field. For a signed-in user that
                        // field was filled from CurrentUser.Username and is not shown, so the
                        // signed-in account is the one edited.
                        ParseUser parseUser = await ParseUser.Query.WhereEqualTo("username", _userNameEntry.Text).FirstAsync();

                        parseUser.Password = _pinEntry.Text.Trim();
                        parseUser.Email = _emailEntry.Text.Trim();

                        // Names are trimmed and passed through MyDevice.FirstCharToUpper before
                        // saving, the same as on sign-up.
                        parseUser["FirstName"] = MyDevice.FirstCharToUpper(_firstNameEntry.Text.Trim());
                        parseUser["LastName"] = MyDevice.FirstCharToUpper(_lastNameEntry.Text.Trim());
                        // This is DateTime.MinValue when no date was picked or the age check
                        // cleared it.
                        parseUser["BirthDate"] = birthDate;

                        // A blank phone is saved as an empty string rather than left unset, so the
                        // key exists on the user afterwards.
                        if (string.IsNullOrWhiteSpace(_phoneEntry.Text))
                        {
                            parseUser["PhoneNumber"] = "";
                        }
                        else
                        {
                            parseUser["PhoneNumber"] = _phoneEntry.Text.Trim();
                        }

                        // After saving, MyDevice.Login signs in again with the trimmed user name
                        // and new password, then addresses are fetched. All three steps share this
                        // try, so a failure in any of them shows the error alert and stops the
                        // flow.
                        await parseUser.SaveAsync();

                        await MyDevice.Login(_userNameEntry.Text.Trim(), _pinEntry.Text.Trim(), false);

                        await AddressModel.FetchAddressesAndSaveItToLocal();
                    }
                    catch (ParseException ex)
                    {
                        Crashes.TrackError(ex);

                        HideLoading();

                        await DisplayAlert("Error", ex.Message, "OK");

                        return;
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);

                        HideLoading();

                        AlertClass connectionAlert = AlertModel.GetAlert(AlertType.Connection_Alert);
                        await DisplayAlert(connectionAlert.Title, connectionAlert.Message, connectionAlert.OkText);

                        return;
                    }
                }
                else
                {
                    // For a new account, user name, password and email are set as ParseUser
                    // properties. Every other value is set as a key.
                    ParseUser parseUser = new ParseUser
                    {
                        Username = _userNameEntry.Text.Trim(),
                        Password = _pinEntry.Text.Trim(),
                        Email = _emailEntry.Text.Trim(),
                    };

                    parseUser["FirstName"] = MyDevice.FirstCharToUpper(_firstNameEntry.Text.Trim());
                    parseUser["LastName"] = MyDevice.FirstCharToUpper(_lastNameEntry.Text.Trim());
                    parseUser["BirthDate"] = birthDate;
                    // IsPanelUser, Points and IsNewLocationEnabled are set only at sign-up. The
                    // update path leaves these keys as they are.
                    parseUser["IsPanelUser"] = false;

                    if (string.IsNullOrWhiteSpace(_phoneEntry.Text))
                    {
                        parseUser["PhoneNumber"] = "";
                    }
                    else
                    {
                        parseUser["PhoneNumber"] = _phoneEntry.Text.Trim();
                    }

                    parseUser["Points"] = 0;
                    parseUser["IsNewLocationEnabled"] = true;

                    try
                    {
                        // SignUpAsync creates the account on the server.
                        // MyDevice.AuthenticationStateChange runs only if that succeeds.
                        await parseUser.SignUpAsync();
                        MyDevice.AuthenticationStateChange();
                    }
                    catch (ParseException ex)
                    {
                        Crashes.TrackError(ex);

                        HideLoading();

                        // These codes concern missing or taken credentials or an unknown email,
                        // and they show the server's message. Every other Parse error code shows
                        // the connection alert.
                        if (ex.Code == ParseException.ErrorCode.EmailMissing || ex.Code == ParseException.ErrorCode.UsernameMissing || ex.Code == ParseException.ErrorCode.PasswordMissing || ex.Code == ParseException.ErrorCode.UsernameTaken || ex.Code == ParseException.ErrorCode.EmailTaken || ex.Code == ParseException.ErrorCode.EmailNotFound)
                        {
                            await DisplayAlert("Error", ex.Message, "OK");
                        }
                        else
                        {
                            AlertClass connectionAlert = AlertModel.GetAlert(AlertType.Connection_Alert);
                            await DisplayAlert(connectionAlert.Title, connectionAlert.Message, connectionAlert.OkText);
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);

                        HideLoading();

                        AlertClass connectionAlert = AlertModel.GetAlert(AlertType.Connection_Alert);
                        await DisplayAlert(connectionAlert.Title, connectionAlert.Message, connectionAlert.OkText);

                        return;
                    }

                    // Logged only once the sign-up has succeeded. Age is worked out from years
                    // alone; with no birth date (MinValue, year 1) this reports about the current
                    // year minus 1.
                    Xamarin.Forms.DependencyService.Get<IAnalytics>().LogFabricSignUp("mobileregistration", true);
                    Xamarin.Forms.DependencyService.Get<IAnalytics>().LogFireBase("Sign_Up", new Dictionary<string, Object> { { "Age", MyDevice.DubaiDateTimeNow.Year - birthDate.Year } });
                    // App Center event properties are strings, so the age is converted to text
                    // here. The Firebase call above passes it as a number.
                    Analytics.TrackEvent("Sign Up", new Dictionary<string, string> { { "Age", (MyDevice.DubaiDateTimeNow.Year - birthDate.Year).ToString() } });
                }

                // Reached by both branches once saving has succeeded. For a signed-in user this
                // follows the fetch already done inside the update try.
                await AddressModel.FetchAddressesAndSaveItToLocal();

                // The cart layout is told about the user only when it exists.
                MyDevice.mCartLayout?.SetUser();

                HideLoading();

                await DisplayAlert("Success!", "You have succesfully registered", "OK");

                // Replaces the main page rather than pushing a new one, so this page is dropped
                // after a successful registration.
                NavigateToRootPage(true);
            }
            else
            {
                AlertClass connectionAlert = AlertModel.GetAlert(AlertType.Connection_Alert);
                // When offline, nothing is validated or saved. Only the connection alert appears,
                // and the loading dialog was never shown on this path.
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(connectionAlert.Title, connectionAlert.Message, connectionAlert.OkText);
            }
        }

        /// <summary>
        /// Removes this page's handlers, then makes a new EditAddressPage, created with false, the
        /// application's main page.
        /// </summary>
        void NavigateToRootPage(Boolean isLoggedIn = false)
        {
            UnregisterEvents();

            Application.Current.MainPage = new EditAddressPage(false);
        }


        #region LOADING CONTROL

        /// <summary>
        /// Shows the shared dialog created in the constructor. Each call should be matched by
        /// HideLoading.
        /// </summary>
        public void ShowLoading()
        {
            _loadingDialog.Show();
        }

        public void HideLoading()
        {
            _loadingDialog.Hide();
        }

        #endregion

        #region ENTRY TEXT CHANGED REGION

        /// <summary>
        /// Every handler in this region passes the sending entry to OnEntryTextChanged, which
        /// applies the phone rules and the length limit.
        /// </summary>
        void FirstNameEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        void LastNameEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        void UserNameEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        void PinEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        void ConfirmPinEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        void PhoneEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        void EmailEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        void ApartmentNumberTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        void BuildingNameTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        void AreaEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Entry);
        }

        #endregion

        #region PICKER INDEX CHANGED REGION

        /// <summary>
        /// Pulls an index at or past the item count back to the last day. Index 30 with 28 items
        /// becomes 27, which is day 28. Setting the index raises this handler again, which then
        /// finds it in range and sets the label.
        /// </summary>
        void DayPickerIndexChanged(object sender, EventArgs e)
        {
            if (_dayPicker.Items.Count <= _dayPicker.SelectedIndex)
            {
                _dayPicker.SelectedIndex = _dayPicker.Items.Count - 1;
            }
            // With no selection (-1), the label keeps whatever text it had.
            if (_dayPicker.SelectedIndex < 0)
            {
                return;
            }

            _dayLabel.Text = _dayPicker.Items[_dayPicker.SelectedIndex];
        }

        /// <summary>
        /// Shows the chosen month in its label, then rebuilds the day items because the month's
        /// length may have changed.
        /// </summary>
        void MonthPickerIndexChanged(object sender, EventArgs e)
        {
            _monthLabel.Text = _monthPicker.Items[_monthPicker.SelectedIndex];

            PopulateDayPicker();
        }

        void YearPickerIndexChanged(object sender, EventArgs e)
        {
            // PopulateDayPicker reads the year from _yearLabel, not from the picker. The label
            // must therefore be updated before that call, as here.
            _yearLabel.Text = _yearPicker.Items[_yearPicker.SelectedIndex];

            PopulateDayPicker();
        }

        #endregion

        #region ENTRY COMPLETED REGION

        /// <summary>
        /// Every handler in this region passes the sending entry to OnEntryCompleted, which moves
        /// focus along _entryList.
        /// </summary>
        void FirstNameEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }

        void LastNameEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }

        void UserNameEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }

        void PinEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }

        void ConfirmPinEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }

        void PhoneEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }

        void EmailEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }

        void ApartmentEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }

        void BuildingNameEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }

        void AreaEntryCompleted(object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Entry);
        }
        #endregion

        #region ENTRY FOCUSED REGION

        /// <summary>
        /// Every handler in this region passes the sending entry to OnEntryFocused.
        /// </summary>
        void FirstNameEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        void LastNameEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        void UserNameEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        void PinEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        void ConfirmPinEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        void PhoneEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        void EmailEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        void ApartmentNumberEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        void BuildingNameEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        void AreaEntryFocused(object sender, FocusEventArgs e)
        {
            OnEntryFocused(sender as Entry);
        }

        #endregion

        #region ENTRY UNFOCUSED REGION

        /// <summary>
        /// Every handler in this region passes the sending entry to OnEntryUnfocused, which undoes
        /// the height change made on focus.
        /// </summary>
        void FirstNameEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        void LastNameEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        void UserNameEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        void PinEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        void ConfirmPinEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        void PhoneEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        void EmailEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        void ApartmentNumberEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        void BuildingNumberEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        void AreaEntryUnfocused(object sender, FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Entry);
        }

        #endregion

        #region ENTRY CUSTOM METHODS

        /// <summary>
        /// Clears text that only repeats the placeholder, then shortens the scroll view by 400
        /// scaled units. OnEntryUnfocused adds the same amount back; if the two stop being paired,
        /// the height drifts by 400 each time.
        /// </summary>
        void OnEntryFocused(Entry entry)
        {
            if (entry.Text == entry.Placeholder)
                entry.Text = "";

            _mainScrollView.HeightRequest = _mainScrollView.HeightRequest - MyDevice.GetScaledSize(400);

            return;
        }

        void OnEntryCompleted(Entry entry)
        {
            // IndexOf returns -1 for an entry not in the list, and then index + 1 moves focus to
            // the first field.
            int index = _entryList.IndexOf(entry);

            // The last field in the list, the phone number, only drops focus and has no next field
            // to move to.
            if (index + 1 == _entryList.Count)
            {
                entry.Unfocus();
            }
            else
            {
                _entryList[index + 1].Focus();
            }

            return;
        }

        void OnEntryUnfocused(Entry entry)
        {
            // Adds back the 400 scaled units OnEntryFocused took away, restoring the constructor's
            // height once every focus has been matched by an unfocus.
            _mainScrollView.HeightRequest = _mainScrollView.HeightRequest + MyDevice.GetScaledSize(400);
        }

        void OnEntryTextChanged(Entry entry)
        {
            // Forces the mobile number to begin with "05". Input of "12" becomes "0512"; two
            // characters or fewer become just "05", except an empty field or "0", so the number
            // can be deleted. An 11-character value loses its last character, leaving 10 digits.
            if (entry == _phoneEntry)
            {
                // Trims before testing, so leading spaces do not hide the first two characters.
                string value = _phoneEntry.Text.Trim();
                // With "123", this sets "05123". Setting Text raises TextChanged again, and the
                // nested call sees a value that already starts with "05".
                if (value.Length >= 2 && value.Substring(0, 2) != "05")
                {
                    _phoneEntry.Text = "05" + value;
                }
                if (value.Length <= 2 && value != "" && value != "0")
                {
                    _phoneEntry.Text = "05";
                }
                // An 11-character value that already starts with "05" keeps only its first 10
                // characters. "05" followed by nine digits drops the last digit.
                if (value.Length == 11)
                {
                    _phoneEntry.Text = value.Remove(10);
                }
            }
            // Cuts one character per call. Each cut sets Text and raises TextChanged again, so a
            // longer pasted text shrinks one character per event until 35 remain.
            if (entry.Text.Length > _maxCharacterNumber)
            {
                entry.Text = entry.Text.Remove(entry.Text.Length - 1);
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the day items for the chosen month and year and keeps the previous day choice
        /// where it can. Without a month or a readable year, it lists 31 days. Otherwise
        /// DateTime.DaysInMonth decides, so February gives 29 items in a leap year and 28
        /// otherwise.
        /// </summary>
        void PopulateDayPicker()
        {
            // A month index of -1 gives 0 here, meaning no month is chosen.
            int month = _monthPicker.SelectedIndex + 1;
            int year = -1;
            // TryParse writes 0 when the label is empty or not a number, so year ends up either a
            // parsed year or 0.
            int.TryParse(_yearLabel.Text, out year);

            if ((month == 0) || (year == -1))
            {
                _dayPicker.SelectedIndex = -1;
            }

            // Saved before Items.Clear so the user's day choice can be restored once the new list
            // is built.
            int oldIndex = _dayPicker.SelectedIndex;

            _dayPicker.Items.Clear();

            // A year of 0 counts as no year, so an empty year label also gets the full 31 days.
            if ((month == 0) || (year <= 0))
            {
                for (int day = 1; day <= 31; day++)
                {
                    _dayPicker.Items.Add(day.ToString());
                }
            }
            else
            {
                for (int day = 1; day <= DateTime.DaysInMonth(year, month); day++)
                {
                    _dayPicker.Items.Add(day.ToString());
                }
            }

            // With no earlier choice, this falls back to the stored birth day, where day 15 gives
            // index 14, or leaves no day when none is stored.
            if (oldIndex == -1)
            {
                _dayPicker.SelectedIndex = (ParseUser.CurrentUser == null || ParseUser.CurrentUser.Get<DateTime>("BirthDate") == DateTime.MinValue ? -1 : (ParseUser.CurrentUser.Get<DateTime>("BirthDate").Day - 1));
            }

            else
            {
                // An index beyond a shorter month's last item is brought back to that month's last
                // day by DayPickerIndexChanged.
                _dayPicker.SelectedIndex = oldIndex;
            }
        }

        /// <summary>
        /// Returns to the previous page through MyDevice.rootPage when mCurrentPageParent is
        /// "Settings", otherwise goes to the login page. Handlers are removed first in both cases.
        /// </summary>
        void GoBack()
        {

            if (MyDevice.rootPage.mCurrentPageParent == "Settings")
            {
                UnregisterEvents();
                MyDevice.rootPage.GoBack(false);
            }
            else
            {
                UnregisterEvents();
                MyDevice.rootPage.GoToLoginPage();
            }
        }
    }
}
