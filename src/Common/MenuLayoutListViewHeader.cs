/*
 * Builds a side menu header: a vertical stack of tappable menu cells plus a separately bordered
 * Categories panel underneath, sized from the cell count. The constructor creates one cell per
 * entry in _menuTypeList, labels it from _menuItemNameDictionary and routes every tap to
 * OnMenuCellTapped. That handler switches on the button type to load a page through
 * MyDevice.rootPage and usually closes the menu via MyDevice.mMenuLayout.ResetPosition. The
 * sign-in/log-out label follows MyDevice.AuthenticationStateChanged until Dispose detaches the
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Common.ViewCells;
using fenravio.Location;
using Microsoft.AppCenter.Crashes;
using Parse;

namespace fenravio.Common
{
    public class MenuLayoutListViewHeader : AbsoluteLayout
    {
        #region private variables

        private StackLayout _menuItemStackLayout;

        /// <summary>
        /// Holds the stack cells in display order; its Count drives the height calculation, and the
        /// Categories cell is not part of it.
        /// </summary>
        private List<MenuCell> _menuCellList;
        /// <summary>
        /// Order here is the on-screen order of the stack. Every entry must have a key in
        /// _menuItemNameDictionary, or the constructor's lookup throws KeyNotFoundException.
        /// </summary>
        private List<MenuCellItem.MenuButtonTypes> _menuTypeList;
        /// <summary>
        /// Categories has a name here but no entry in _menuTypeList, because its cell is built on
        /// its own for the bordered panel. The empty Logout name is always replaced by the
        /// sign-in/log-out text.
        /// </summary>
        private Dictionary<MenuCellItem.MenuButtonTypes, string> _menuItemNameDictionary;
        /// <summary>
        /// Kept so the authentication handler can relabel this one cell after construction.
        /// </summary>
        private MenuCell _logoutCell;
        private readonly double _bottomGap;

        #endregion

        #region constructor

        public MenuLayoutListViewHeader(double widthRequest)
        {
            _menuCellList = new List<MenuCell>();

            _menuTypeList = new List<MenuCellItem.MenuButtonTypes>
            {
                MenuCellItem.MenuButtonTypes.StoreInfo,
                MenuCellItem.MenuButtonTypes.MyProfile,
                MenuCellItem.MenuButtonTypes.Favorites,
                MenuCellItem.MenuButtonTypes.TrackHistory,
                MenuCellItem.MenuButtonTypes.Promotions,
                MenuCellItem.MenuButtonTypes.Laundry,
                MenuCellItem.MenuButtonTypes.Stamps,
                MenuCellItem.MenuButtonTypes.Loyalty,
                MenuCellItem.MenuButtonTypes.SuggestProduct,
                MenuCellItem.MenuButtonTypes.CustomerComplaints,
                MenuCellItem.MenuButtonTypes.ChangeLocation,
                MenuCellItem.MenuButtonTypes.Logout
            };

            _menuItemNameDictionary = new Dictionary<MenuCellItem.MenuButtonTypes, string>
            {
                {MenuCellItem.MenuButtonTypes.StoreInfo, "Store Info"},
                {MenuCellItem.MenuButtonTypes.MyProfile, "My Profile"},
                {MenuCellItem.MenuButtonTypes.Favorites, "Favorites"},
                {MenuCellItem.MenuButtonTypes.TrackHistory, "Track Your Order"},
                {MenuCellItem.MenuButtonTypes.Promotions, "Promotions"},
                {MenuCellItem.MenuButtonTypes.Laundry, "Laundry"},
                {MenuCellItem.MenuButtonTypes.Stamps, "Stamps"},
                {MenuCellItem.MenuButtonTypes.Loyalty, "Loyalty & Rewards"},
                {MenuCellItem.MenuButtonTypes.SuggestProduct, "Suggest a Product"},
                {MenuCellItem.MenuButtonTypes.CustomerComplaints, "Customer Complaints"},
                {MenuCellItem.MenuButtonTypes.ChangeLocation, "Change Address"},
                {MenuCellItem.MenuButtonTypes.Logout, ""},
                {MenuCellItem.MenuButtonTypes.Categories, "Categories"}
            };

            _bottomGap = MyDevice.GetScaledSize(23);

            double totalHeight = 0;
            double menuItemHeightRequest = 50;
            double listHeaderHeight = 90;


            WidthRequest = MyDevice.GetScaledSize(widthRequest);
            BackgroundColor = Color.Transparent;

            // MyDevice's event keeps a reference to this header until Dispose removes the handler.
            MyDevice.AuthenticationStateChanged += MyDeviceOnAuthenticationStateChanged;

            foreach (MenuCellItem.MenuButtonTypes menuButtonTypes in _menuTypeList)
            {
                var menuCellItem = new MenuCellItem
                {
                    Name = _menuItemNameDictionary[menuButtonTypes],
                    MenuButtonType = menuButtonTypes
                };

                var menuCell = new MenuCell(widthRequest, menuItemHeightRequest)
                {
                    BindingContext= menuCellItem
                };

                if (menuButtonTypes == MenuCellItem.MenuButtonTypes.Logout)
                {
                    _logoutCell = menuCell;
                    // Guests see "SIGN IN" and signed-in users see "LOG OUT"; the same cell and
                    // button type serve both, and the tap handler's Logout case ends on the login
                    // page either way.
                    _logoutCell.NameLabel.Text = ParseUser.CurrentUser == null ? "SIGN IN" : "LOG OUT";
                }

                menuCell.MenuCellTapped += OnMenuCellTapped;

                _menuCellList.Add(menuCell);
            }

            _menuItemStackLayout = new StackLayout
            {
                WidthRequest = MyDevice.GetScaledSize(widthRequest) ,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = MyDevice.GetScaledSize(10),
                BackgroundColor = Color.FromRgb(251, 247, 248)
            };

            foreach (MenuCell cell in _menuCellList)
            {
                _menuItemStackLayout.Children.Add(cell.View);
            }

            // Stack height is n cells plus n-1 gaps. With 12 cells and, say, GetScaledSize
            // returning its input unchanged: 12*50 + 11*10 = 710.
            totalHeight += _menuCellList.Count * MyDevice.GetScaledSize(menuItemHeightRequest) + (_menuCellList.Count - 1) * _menuItemStackLayout.Spacing;

            var categoryPanel = new BorderAbsoluteLayout
            {
                WidthRequest = widthRequest + MyDevice.GetScaledSize(2),
                HeightRequest = MyDevice.GetScaledSize(listHeaderHeight),
                BackgroundColor = Color.FromRgb(251, 247, 248),
                Stroke = Color.FromRgb(208, 205, 206),
                StrokeThickness = 1
            };

            var menuCellCategories = new MenuCell(widthRequest, menuItemHeightRequest)
            {
                BindingContext = new MenuCellItem
                {
                    Name = _menuItemNameDictionary[MenuCellItem.MenuButtonTypes.Categories],
                    MenuButtonType = MenuCellItem.MenuButtonTypes.Categories
                }
            };

            menuCellCategories.MenuCellTapped += OnMenuCellTapped;

            // Centres the cell vertically in the panel: (90 - 50) / 2 = 20 before scaling, leaving
            // equal space above and below the 50-high cell.
            categoryPanel.Children.Add(menuCellCategories.View, position: new Point(0, MyDevice.GetScaledSize(listHeaderHeight - menuItemHeightRequest) / 2));

            // The stack sits 5 units down, but totalHeight started at 0 and ignores that offset.
            // The 25 added next therefore leaves a visible gap of about 20 above the Categories
            // panel.
            Children.Add(_menuItemStackLayout, position: new Point(0, MyDevice.GetScaledSize(5)));

            totalHeight += MyDevice.GetScaledSize(25);

            // Continuing the example, the panel's top lands at 710 + 25 = 735.
            Children.Add(categoryPanel, position: new Point(0, totalHeight));

            totalHeight += categoryPanel.HeightRequest;

            // Example total: 735 + 90 panel + 23 bottom gap = 848, before any scaling.
            HeightRequest = totalHeight + _bottomGap;
        }

        /// <summary>
        /// Runs on every authentication change and repeats the label rule used at construction, so
        /// the cell stays in step with ParseUser.CurrentUser.
        /// </summary>
        private void MyDeviceOnAuthenticationStateChanged()
        {
            _logoutCell.NameLabel.Text = ParseUser.CurrentUser == null ? "SIGN IN" : "LOG OUT";
        }

        #endregion

        #region private methods

        /// <summary>
        /// This is an async void event handler, so callers do not wait for it. Types without a
        /// case, such as Laundry and Loyalty, fall through the switch and a tap on them does
        /// nothing.
        /// </summary>
        private async void OnMenuCellTapped(MenuCellItem.MenuButtonTypes menuButtonTypes)
        {
            switch (menuButtonTypes)
            {
                case MenuCellItem.MenuButtonTypes.StoreInfo:
                    MyDevice.rootPage.LoadStoreInfoPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;

                case MenuCellItem.MenuButtonTypes.Branches:
                    MyDevice.rootPage.LoadBranchesInfoPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;

                case MenuCellItem.MenuButtonTypes.MyProfile:
                    MyDevice.rootPage.LoadSettingsPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;

                case MenuCellItem.MenuButtonTypes.Favorites:
                    MyDevice.rootPage.LoadFavoritesPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;

                case MenuCellItem.MenuButtonTypes.TrackHistory:
                    MyDevice.rootPage.LoadTrackPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;

                case MenuCellItem.MenuButtonTypes.Promotions:
                    // The alert is awaited, so the menu closes only after the user dismisses it.
                    if (MyDevice.PromotionList.Count <= 0)
                    {
                        await Application.Current.MainPage.DisplayAlert("Sorry","There are no promotions right now.","OK");
                    }
                    else
                    {
                        MyDevice.rootPage.LoadPromotionsPage();
                    }
                    MyDevice.mMenuLayout.ResetPosition();
                    break;

                case MenuCellItem.MenuButtonTypes.SuggestProduct:
                    // Guests close the menu and go to login, then return early. Signed-in users
                    // get the popup with the menu left open, since that path never calls
                    // ResetPosition.
                    if (ParseUser.CurrentUser == null)
                    {
                        MyDevice.mMenuLayout.ResetPosition();
                        MyDevice.rootPage.GoToLoginPage();
                        return;
                    }
                    MyDevice.mMenuLayout.OpenSuggestionPopup();
                    break;

                case MenuCellItem.MenuButtonTypes.CustomerComplaints:
                    if (ParseUser.CurrentUser == null)
                    {
                        MyDevice.mMenuLayout.ResetPosition();
                        MyDevice.rootPage.GoToLoginPage();
                        return;
                    }
                    MyDevice.mMenuLayout.OpenFeedbackForm(false);
                    break;

                case MenuCellItem.MenuButtonTypes.ChangeLocation:
                    // Signed-in users go to the main page. Guests have the app's root page
                    // replaced with a fresh SelectBranchPage rather than navigating within
                    // rootPage.
                    if (ParseUser.CurrentUser != null)
                    {
                        MyDevice.rootPage.GoToMainPage();
                    }
                    else
                    {
                        Application.Current.MainPage = new SelectBranchPage();
                    }
                    MyDevice.mMenuLayout.ResetPosition();
                    break;

                case MenuCellItem.MenuButtonTypes.Logout:
                    try
                    {
                        // The menu is closed before the awaited logout, so it is already out of
                        // the way while the request runs.
                        MyDevice.mMenuLayout.ResetPosition();
                        await MyDevice.Logout();
                        MyDevice.rootPage.GoToLoginPage();
                    }
                    catch (ParseException pe)
                    {
                        Crashes.TrackError(pe);
                        MyDevice.rootPage.GoToLoginPage();
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        MyDevice.rootPage.GoToLoginPage();
                    }
                    break;

                case MenuCellItem.MenuButtonTypes.Stamps:
                    // The menu is closed first, then the stamp cards are awaited.
                    MyDevice.mMenuLayout.ResetPosition();
                    await MenuLayoutGridViewHeader.OpenStampCards();
                    break;

                case MenuCellItem.MenuButtonTypes.Categories:
                    MyDevice.rootPage.LoadCategoriesPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Must be called when the header is discarded, or the static-level subscription made in
        /// the constructor keeps this instance reachable and keeps updating its label.
        /// </summary>
        public void Dispose()
        {
            MyDevice.AuthenticationStateChanged -= MyDeviceOnAuthenticationStateChanged;
        }
    }
}
