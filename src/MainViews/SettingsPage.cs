/*
 * Builds the whole profile screen once, in the constructor: a full-screen relative layout holds a
 * header and a scroll view, and what goes into the scrolling stack depends on whether
 * ParseUser.CurrentUser is set at that moment. The AddTitle, AddText and NewButton helpers append
 * to _settingsLayout in call order, so the screen reads top to bottom in the order of those calls.
 * Saved addresses come from AddressClassFunctions.GetAllAddresses and are shown through two value
 * converters that turn each AddressClass into a title and a detail line. Buttons and address taps
 * navigate through MyDevice.rootPage or by replacing Application.Current.MainPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using fenravio.Location;
using fenravio.Models.Local;
using Parse;
using Raspberry.Common.Views;
using Xamarin.Forms;
using RelativeLayout = MR.Gestures.RelativeLayout;

namespace fenravio.MainViews
{
    /// <summary>
    /// The signed-in user's settings: the profile (name, e-mail, phone) with buttons to edit it
    /// and to change the e-mail or password, and the saved delivery addresses with a button to add
    /// one; tapping an address edits it. Without a signed-in user it offers the sign-in page.
    /// </summary>
    public class SettingsPage : IPage
    {
        /// <summary>
        /// The page's root view; the same object is also stored in mMainLayout.
        /// </summary>
        private RelativeLayout _mainRelativeLayout;
        /// <summary>
        /// Every helper appends here, so it must exist before AddTitle, AddText or any Children.Add
        /// call on it.
        /// </summary>
        private StackLayout _settingsLayout;
        /// <summary>
        /// Stays null when no user is signed in, which is why OnDisappearing checks it before
        /// unsubscribing.
        /// </summary>
        private CustomizableListView _addressListView;

        public SettingsPage()
        {
            // The shared menu and cart layouts are taken from MyDevice before the layout is built,
            // because InitializeLayout adds these same instances to this page.
            mMenuLayout = MyDevice.mMenuLayout;
            mCartLayout = MyDevice.mCartLayout;

            InitializeLayout();
        }

        private void InitializeLayout()
        {
            _mainRelativeLayout = new RelativeLayout
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight,
                BackgroundColor = Color.FromRgb(248, 247, 245)
            };
            // mMainLayout and _mainRelativeLayout are one object; MenuButtonTapped passes the
            // first and CartButtonTapped the second.
            mMainLayout = _mainRelativeLayout;

            mMidLayout = new RelativeLayout
            {
                Padding = 0
            };
            _mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            Header = new Header(MyDevice.CategoryHeaderColor, true, false, true, "MY PROFILE");
            // Both header handlers are removed again in OnDisappearing.
            Header.CartButtonClicked += CartButtonTapped;
            Header.MenuButtonClicked += MenuButtonTapped;
            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));

            _settingsLayout = new StackLayout
            {
                WidthRequest = MyDevice.ScreenWidth,
                Padding = new Thickness(MyDevice.GetScaledSize(30), MyDevice.GetScaledSize(20)),
                Spacing = MyDevice.GetScaledSize(10)
            };

            // Read only once here; signing in or out later does not rebuild this page.
            var user = ParseUser.CurrentUser;
            if (user == null)
            {
                _settingsLayout.Children.Add(new Label { Text = "Please sign in to see your profile." });
                _settingsLayout.Children.Add(NewButton("SIGN IN", (s, e) => MyDevice.rootPage.GoToLoginPage()));
            }
            else
            {
                AddTitle("PROFILE");
                // Joins designation, first and last name with single spaces, dropping absent or
                // blank parts; for example no Designation, FirstName "Ana" and LastName "" gives
                // "Ana", and all three blank gives an empty label.
                AddText(string.Join(" ", new[] { TextOf(user, "Designation"), TextOf(user, "FirstName"), TextOf(user, "LastName") }
                    .Where(x => !string.IsNullOrWhiteSpace(x))));
                // Falls back to the username when the user has no e-mail.
                AddText(user.Email ?? user.Username);
                // A label is added even when there is no phone number; TextOf then yields an empty
                // string.
                AddText(TextOf(user, "PhoneNumber"));
                _settingsLayout.Children.Add(NewButton("EDIT PROFILE", (s, e) => MyDevice.rootPage.OpenSignup()));
                _settingsLayout.Children.Add(NewButton("CHANGE EMAIL", (s, e) => MyDevice.rootPage.OpenChangeEmail()));
                _settingsLayout.Children.Add(NewButton("CHANGE PASSWORD", (s, e) => MyDevice.rootPage.OpenChangePassword()));

                AddTitle("MY ADDRESSES");
                var addresses = AddressClassFunctions.GetAllAddresses() ?? new List<AddressClass>();
                // GetAllAddresses returns an empty list when the table does not exist yet, so that
                // case also shows this message.
                if (addresses.Count == 0)
                    AddText("You have no saved address yet.");

                _addressListView = new CustomizableListView
                {
                    HasUnevenRows = true,
                    HeightRequest = MyDevice.GetScaledSize(110) * Math.Max(addresses.Count, 1),
                    ItemsSource = addresses,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        var cell = new TextCell();
                        // Binding to "." hands the whole AddressClass to the converter instead of
                        // a single property.
                        cell.SetBinding(TextCell.TextProperty, new Binding(".", converter: new AddressTextConverter()));
                        cell.SetBinding(TextCell.DetailProperty, new Binding(".", converter: new AddressDetailConverter()));
                        return cell;
                    })
                };
                _addressListView.ItemTapped += AddressListViewOnItemTapped;
                _settingsLayout.Children.Add(_addressListView);
                // Opens EditAddressPage without an address, unlike the tap handler, which passes
                // the tapped one.
                _settingsLayout.Children.Add(NewButton("ADD ADDRESS", (s, e) => Application.Current.MainPage = new EditAddressPage(true)));
            }

            // The scroll view starts at the header's bottom edge and is the screen height minus 87
            // scaled units tall.
            mMidLayout.Children.Add(new ScrollView
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight - MyDevice.GetScaledSize(87),
                Content = _settingsLayout
            }, Constraint.Constant(0), Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom));

            // The cart layout is placed at x = ScreenWidth, just beyond the right edge of the
            // screen.
            _mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
            // The menu is placed at minus its scaled width, so it sits just beyond the left edge.
            _mainRelativeLayout.Children.Add(MyDevice.mMenuLayout, Constraint.Constant(MyDevice.GetScaledSize(MyDevice.mMenuLayout.mMenuWidth) * -1), Constraint.Constant(0));

            // Undone by UnregisterPanEvents in OnDisappearing on the same root layout.
            MyDevice.rootPage.RegisterPanEvents(_mainRelativeLayout);

            MyDevice.currentPage = this;

            Content = _mainRelativeLayout;
        }

        private void AddressListViewOnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Clearing the selection keeps the tapped row from staying highlighted.
            _addressListView.SelectedItem = null;
            // Anything other than an AddressClass is ignored.
            var address = e.Item as AddressClass;
            if (address == null)
                return;
            Application.Current.MainPage = new EditAddressPage(true, address);
        }

        private static string TextOf(ParseUser user, string key)
        {
            // Returns an empty string for an absent key, so callers can filter blanks instead of
            // handling a missing field.
            return user.ContainsKey(key) ? user.Get<string>(key) : "";
        }

        private void AddTitle(string text)
        {
            // A bold section heading in the header colour with a top margin of 10 scaled units.
            _settingsLayout.Children.Add(new Label
            {
                Text = text,
                FontAttributes = FontAttributes.Bold,
                TextColor = MyDevice.CategoryHeaderColor,
                Margin = new Thickness(0, MyDevice.GetScaledSize(10), 0, 0)
            });
        }

        private void AddText(string text)
        {
            _settingsLayout.Children.Add(new Label { Text = text, TextColor = Color.FromRgb(80, 80, 80) });
        }

        private static Button NewButton(string text, EventHandler clicked)
        {
            var button = new Button { Text = text };
            button.Clicked += clicked;
            return button;
        }

        /// <summary>
        /// "apartment, building, area" of an AddressClass.
        /// </summary>
        private class AddressTextConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var address = value as AddressClass;
                // A non-address value becomes an empty string.
                if (address == null)
                    return "";
                // For AddressLine3 "12", a blank AddressDescription and Address "Marina" the text
                // is "12, Marina".
                return string.Join(", ", new[] { address.AddressLine3, address.AddressDescription, address.Address }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The binding is one-way; converting back is not supported.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The serving branch of an AddressClass and whether it is the active address.
        /// </summary>
        private class AddressDetailConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var address = value as AddressClass;
                if (address == null)
                    return "";
                // The branch is looked up only when BranchId has a value, and the name is null
                // when GetBranch finds no branch.
                var branch = address.BranchId != null ? BranchHelper.GetBranch(address.BranchId.Value)?.Name : null;
                // A branch named "Downtown" on the active address gives "Downtown (active)"; no
                // branch on an inactive address gives "".
                return (branch ?? "") + (address.IsActive ? " (active)" : "");
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        private void MenuButtonTapped()
        {
            MyDevice.mMenuLayout.ActivateOrDeactivateMenu(mMidLayout, mMainLayout);
        }

        private void CartButtonTapped()
        {
            MyDevice.mCartLayout.ActivateOrDeactivateCart(mMidLayout, _mainRelativeLayout);
        }

        protected override void OnDisappearing()
        {
            // Undoes the subscriptions made in InitializeLayout; Header is disposed after its
            // handlers are removed.
            Header.CartButtonClicked -= CartButtonTapped;
            Header.MenuButtonClicked -= MenuButtonTapped;
            Header.Dispose();
            if (_addressListView != null)
                _addressListView.ItemTapped -= AddressListViewOnItemTapped;
            MyDevice.rootPage.UnregisterPanEvents(_mainRelativeLayout);
            base.OnDisappearing();
        }
    }
}
