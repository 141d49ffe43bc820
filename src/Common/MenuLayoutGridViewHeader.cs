/*
 * Builds a side-menu header that stacks a white user panel, a row of five social buttons and a
 * two-column grid of ten menu cells, and sizes its own height once in the constructor. Grid cells
 * and a Categories cell send their taps to one handler, which switches on the button type. Most
 * cases load a page through MyDevice.rootPage and then slide the menu back with
 * MyDevice.mMenuLayout.ResetPosition. One cell's label follows ParseUser.CurrentUser and is
 * refreshed on MyDevice.AuthenticationStateChanged. Stamp cards open through a public static
 * method that needs a signed-in user.
 */
using FFImageLoading.Forms;
using Microsoft.AppCenter.Crashes;
using Parse;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using static fenravio.Common.Objects.MenuCellItem;
using static fenravio.Common.Utilities.MyDevice;

namespace fenravio.Common
{
    public class MenuLayoutGridViewHeader : AbsoluteLayout
    {
        /// <summary>
        /// Set in the constructor to the user cell built for the user panel; its view sits 15
        /// scaled units in from the panel's top-left corner.
        /// </summary>
        public ViewCells.UserCell _user;
        Grid _menuGrid;
        StackLayout _menuItemStackLayout;

        List<ViewCells.MenuGridCell> _menuCellList = new List<ViewCells.MenuGridCell>();
        /// <summary>
        /// The order of this list fixes each cell's grid slot, because the cells are placed by
        /// index 0 to 9 further down. It must hold exactly ten entries, or ElementAt throws or a
        /// cell is left out.
        /// </summary>
        List<MenuButtonTypes> _menuTypeList = new List<MenuButtonTypes> { MenuButtonTypes.StoreInfo, MenuButtonTypes.Branches, MenuButtonTypes.MyProfile,
            MenuButtonTypes.Favorites, MenuButtonTypes.TrackHistory, MenuButtonTypes.Promotions, MenuButtonTypes.SuggestProduct, MenuButtonTypes.CustomerComplaints, MenuButtonTypes.Logout, MenuButtonTypes.Stamps};
        Dictionary<MenuButtonTypes, string> _menuItemNameDictionary;
        /// <summary>
        /// Kept apart from _menuCellList so the sign-in handler can rewrite its label without
        /// searching. It is assigned in the constructor loop, so the handler relies on the
        /// constructor having finished.
        /// </summary>
        ViewCells.MenuGridCell _logoutCell;
        public MenuLayoutGridViewHeader(double widthRequest)
        {
            // Every entry of _menuTypeList, plus Categories, must be a key here, or the lookup in
            // the loop below throws KeyNotFoundException. Logout maps to an empty name because its
            // label text is set directly from the sign-in state instead.
            _menuItemNameDictionary = new Dictionary<MenuButtonTypes, string>()
            {
                {MenuButtonTypes.StoreInfo, "Shop Info" },
                {MenuButtonTypes.Branches, "Branches" },
                {MenuButtonTypes.MyProfile, "My Profile" },
                {MenuButtonTypes.Favorites, "Favourites" },
                {MenuButtonTypes.TrackHistory, "Track & History" },
                { MenuButtonTypes.Promotions, "Promotions" },
                { MenuButtonTypes.SuggestProduct, "Suggest Product" },
                { MenuButtonTypes.CustomerComplaints, "Feedback" },
                { MenuButtonTypes.Logout, "" },
                { MenuButtonTypes.Stamps, "Stamps" },
                { MenuButtonTypes.Categories, "CATEGORIES" },
            };

            double totalHeight = 0;
            // Cells are half the raw width high, so a widthRequest of 500 gives 250 before
            // scaling. The raw value is passed to the cells, while the layout widths below are
            // scaled.
            double menuCellHeight = widthRequest / 2;
            double headerHeight = 90;

            this.WidthRequest = GetScaledSize(widthRequest);
            this.BackgroundColor = Color.Transparent;

            // The handler reads ParseUser.CurrentUser when the event fires, not when it is
            // subscribed, so the label shows the state at that moment.
            MyDevice.AuthenticationStateChanged += MyDeviceOnAuthenticationStateChanged;

            // Builds one cell per list entry in list order. That order is the index order used
            // later to place cells in the grid.
            foreach (var menuButtonType in _menuTypeList)
            {
                MenuCellItem item = new MenuCellItem() { Name = _menuItemNameDictionary[menuButtonType], MenuButtonType = menuButtonType };
                ViewCells.MenuGridCell menuCell = new ViewCells.MenuGridCell(widthRequest, menuCellHeight) { BindingContext = item };
                if (menuButtonType == MenuButtonTypes.Logout)
                {
                    _logoutCell = menuCell;
                    // Signed out shows "SIGN IN" and signed in shows "LOG OUT". The same tap still
                    // goes to the Logout case either way.
                    _logoutCell.NameLabel.Text = ParseUser.CurrentUser == null ? "SIGN IN" : "LOG OUT";
                }
                menuCell.MenuCellTapped += OnMenuCellTapped;
                _menuCellList.Add(menuCell);
            }
            _menuItemStackLayout = new StackLayout
            {
                WidthRequest = GetScaledSize(widthRequest),
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = GetScaledSize(0),
                BackgroundColor = Color.FromRgb(255, 255, 255)
            };


            //USER PANEL
            var UserPanel = new BorderAbsoluteLayout()
            {
                WidthRequest = widthRequest + GetScaledSize(2),
                HeightRequest = GetScaledSize(headerHeight + 30),
                BackgroundColor = Color.FromRgb(255, 255, 255),
                Stroke = Color.FromRgb(255, 255, 255),
                StrokeThickness = 1,
            };
            // Built from the panel's height request, which is scaled from headerHeight + 30, i.e.
            // 120 before scaling.
            _user = new ViewCells.UserCell(widthRequest, UserPanel.HeightRequest);
            var logo = new FFImageLoading.Forms.CachedImage()
            {
                WidthRequest = 70,
                HeightRequest = 50,
                CacheDuration = TimeSpan.FromDays(30), //30 days cache
                DownsampleToViewSize = true,
                RetryCount = 10,
                RetryDelay = 250,
                FadeAnimationEnabled = false,
                Aspect = Aspect.Fill
            };

            UserPanel.Children.Add(_user.View, new Point(GetScaledSize(15), GetScaledSize(15)));
            UserPanel.Children.Add(logo, new Point(GetScaledSize(360), GetScaledSize(10)));

            _menuItemStackLayout.Children.Add(UserPanel);

            //SOCIAL PANEL
            var SocialPanel = new BorderAbsoluteLayout()
            {
                WidthRequest = widthRequest + GetScaledSize(2),
                HeightRequest = GetScaledSize(headerHeight),
                BackgroundColor = Color.FromRgb(255, 255, 255),
                Stroke = Color.FromRgb(234, 234, 234),
                StrokeThickness = 1,
            };
            var callCell = new ViewCells.SocialCell(widthRequest, SocialPanel.HeightRequest, "Call");
            // The five social buttons are placed about 110 scaled units apart, from 22 to 460,
            // each one a quarter of the panel height from the top.
            SocialPanel.Children.Add(callCell.View, new Point(GetScaledSize(22), SocialPanel.HeightRequest / 4));

            var facebookCell = new ViewCells.SocialCell(widthRequest, SocialPanel.HeightRequest, "Facebook");
            SocialPanel.Children.Add(facebookCell.View, new Point(GetScaledSize(132), SocialPanel.HeightRequest / 4));

            var twitterCell = new ViewCells.SocialCell(widthRequest, SocialPanel.HeightRequest, "Twitter");
            SocialPanel.Children.Add(twitterCell.View, new Point(GetScaledSize(242), SocialPanel.HeightRequest / 4));

            var instagramCell = new ViewCells.SocialCell(widthRequest, SocialPanel.HeightRequest, "Instagram");
            SocialPanel.Children.Add(instagramCell.View, new Point(GetScaledSize(352), SocialPanel.HeightRequest / 4));

            var whatsappCell = new ViewCells.SocialCell(widthRequest, SocialPanel.HeightRequest, "WhatsApp");
            SocialPanel.Children.Add(whatsappCell.View, new Point(GetScaledSize(460), SocialPanel.HeightRequest / 4));

            _menuItemStackLayout.Children.Add(SocialPanel);

            _menuGrid = new Grid
            {
                WidthRequest = GetScaledSize(widthRequest),
                VerticalOptions = LayoutOptions.StartAndExpand,
                RowSpacing = GetScaledSize(1),
                ColumnSpacing = GetScaledSize(1),
                BackgroundColor = Color.FromRgb(234, 234, 234)
            };
            _menuGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _menuGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _menuGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _menuGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            _menuGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // (column, row) pairs place two cells per row. Index 8 (Logout) sits in row 4,
            // column 0, beside index 9 (Stamps).
            _menuGrid.Children.Add(_menuCellList.ElementAt(0).View, 0, 0);
            _menuGrid.Children.Add(_menuCellList.ElementAt(1).View, 1, 0);
            _menuGrid.Children.Add(_menuCellList.ElementAt(2).View, 0, 1);
            _menuGrid.Children.Add(_menuCellList.ElementAt(3).View, 1, 1);
            _menuGrid.Children.Add(_menuCellList.ElementAt(4).View, 0, 2);
            _menuGrid.Children.Add(_menuCellList.ElementAt(5).View, 1, 2);
            _menuGrid.Children.Add(_menuCellList.ElementAt(6).View, 0, 3);
            _menuGrid.Children.Add(_menuCellList.ElementAt(7).View, 1, 3);
            _menuGrid.Children.Add(_menuCellList.ElementAt(8).View, 0, 4);
            _menuGrid.Children.Add(_menuCellList.ElementAt(9).View, 1, 4);

            _menuItemStackLayout.Children.Add(_menuGrid);

            //CategoryUI
            var CategoryPanel = new BorderAbsoluteLayout()
            {
                WidthRequest = widthRequest + GetScaledSize(2),
                HeightRequest = GetScaledSize(headerHeight),
                BackgroundColor = Color.White,
                Stroke = Color.FromRgb(70, 184, 124),
                StrokeThickness = 1,
            };
            // Sends its taps to the same handler as the grid cells, reaching the Categories case.
            ViewCells.MenuCell menu = new ViewCells.MenuCell(CategoryPanel.WidthRequest, CategoryPanel.HeightRequest) { BindingContext = new MenuCellItem() { Name = _menuItemNameDictionary[MenuButtonTypes.Categories], MenuButtonType = MenuButtonTypes.Categories } };
            menu.MenuCellTapped += OnMenuCellTapped;

            CategoryPanel.Children.Add(menu.View, new Point(0, MyDevice.GetScaledSize(15)));

            // Offsets the whole stack 5 scaled units down inside this absolute layout.
            this.Children.Add(_menuItemStackLayout, new Point(0, MyDevice.GetScaledSize(5)));
            // The row count rounds up by integer division, so 10 cells give (10 + 1) / 2 = 5 rows.
            // With widthRequest 500, each row is GetScaledSize(250) high. Spacing is scaled 0, so
            // the 8 gaps add nothing unless Spacing changes. The two panel heights and 30 scaled
            // units of padding are added on top.
            totalHeight += ((_menuGrid.Children.Count + 1) / 2 * MyDevice.GetScaledSize(menuCellHeight)) + ((_menuCellList.Count - 1) * _menuItemStackLayout.Spacing) + UserPanel.HeightRequest + SocialPanel.HeightRequest + MyDevice.GetScaledSize(30);
            // Fixed here and never recomputed, so cells or panels added later would not change the
            // height.
            this.HeightRequest = totalHeight;
        }

        void MyDeviceOnAuthenticationStateChanged()
        {
            _logoutCell.NameLabel.Text = ParseUser.CurrentUser == null ? "SIGN IN" : "LOG OUT";
        }

        /// <summary>
        /// When the current page is BrowseCategoriesPage and its carousel is moving, waits one
        /// second once, without checking again, before acting on the tap. Being async void,
        /// exceptions not caught below are not returned to the caller.
        /// </summary>
        async void OnMenuCellTapped(MenuButtonTypes menuButtonTypes)
        {
            if (MyDevice.currentPage is MainViews.BrowseCategoriesPage) //if Header tapped in BrowseCategoriesPage
            {
                if ((MyDevice.currentPage as MainViews.BrowseCategoriesPage)._categoryListViewHeaderAbsoluteLayout.carouselIsMoving)
                {
                    await Task.Delay(1000);
                }
            }
            switch (menuButtonTypes)
            {
                case MenuButtonTypes.StoreInfo:
                    MyDevice.rootPage.LoadStoreInfoPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;
                case MenuButtonTypes.Branches:
                    MyDevice.rootPage.LoadBranchesInfoPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;
                case MenuButtonTypes.MyProfile:
                    MyDevice.rootPage.LoadSettingsPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;
                case MenuButtonTypes.Favorites:
                    MyDevice.rootPage.LoadFavoritesPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;
                case MenuButtonTypes.TrackHistory:
                    MyDevice.rootPage.LoadTrackPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;
                case MenuButtonTypes.Promotions:
                    // Only opens the promotions page when PromotionList has entries. Otherwise an
                    // alert is shown, and the menu is reset in both cases.
                    if (PromotionList.Count > 0)
                    {
                        MyDevice.rootPage.LoadPromotionsPage();
                    }
                    else
                    {
                        await Application.Current.MainPage.DisplayAlert("Sorry", "There is no promotion right now.", "OK");
                    }
                    MyDevice.mMenuLayout.ResetPosition();
                    break;
                case MenuButtonTypes.SuggestProduct:
                    // A signed-out user is sent to the login page after the menu resets. A
                    // signed-in user gets the popup without a ResetPosition call, so the menu
                    // stays where it is.
                    if (ParseUser.CurrentUser == null)
                    {
                        MyDevice.mMenuLayout.ResetPosition();
                        MyDevice.rootPage.GoToLoginPage();
                        return;
                    }
                    MyDevice.mMenuLayout.OpenSuggestionPopup();
                    break;
                case MenuButtonTypes.CustomerComplaints:
                    if (ParseUser.CurrentUser == null)
                    {
                        MyDevice.mMenuLayout.ResetPosition();
                        MyDevice.rootPage.GoToLoginPage();
                        return;
                    }
                    MyDevice.mMenuLayout.OpenFeedbackForm(false);
                    break;
                // Handles both labels of this cell. The menu resets first, Logout runs only with a
                // network connection, and every path, including thrown exceptions, ends on the
                // login page.
                case MenuButtonTypes.Logout:
                    try
                    {
                        MyDevice.mMenuLayout.ResetPosition();
                        if (CrossConnectivity.Current.IsConnected)
                        {
                            await Logout();
                        }

                        MyDevice.rootPage.GoToLoginPage();
                    }
                    catch (ParseException ex)
                    {
                        Crashes.TrackError(ex);
                        MyDevice.rootPage.GoToLoginPage();
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex);
                        MyDevice.rootPage.GoToLoginPage();
                    }
                    break;
                case MenuButtonTypes.Stamps:
                    // The menu is reset before awaiting the stamp flow, so it closes even when the
                    // user is sent to login or cancels the choice.
                    MyDevice.mMenuLayout.ResetPosition();
                    await OpenStampCards();
                    break;
                case MenuButtonTypes.Categories:
                    MyDevice.rootPage.LoadCategoriesPage();
                    MyDevice.mMenuLayout.ResetPosition();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shows the user's stamp cards. Same sign-in rule as SuggestProduct; with several stamp
        /// cards the user picks one.
        /// </summary>
        public static async Task OpenStampCards()
        {
            if (ParseUser.CurrentUser == null)
            {
                MyDevice.rootPage.GoToLoginPage();
                return;
            }
            // With zero stamps this is null and nothing opens. With exactly one it is used
            // directly, without asking.
            var stamp = Models.Remote.StampModel.StampList.FirstOrDefault();
            if (Models.Remote.StampModel.StampList.Count > 1)
            {
                // The action sheet returns the tapped title, or the cancel text when the user
                // cancels. Find then matches by title, so a cancel usually gives null, and
                // duplicate titles resolve to the first match.
                var title = await Application.Current.MainPage.DisplayActionSheet("Stamps", "Cancel", null, Models.Remote.StampModel.StampList.Select(x => x.Title).ToArray());
                stamp = Models.Remote.StampModel.StampList.Find(x => x.Title == title);
            }
            // Opens the popup for the chosen stamp, or does nothing when no stamp was found or
            // chosen.
            if (stamp != null)
            {
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new Stamp.StampCardPopUpPage(stamp));
            }
        }

        public void Dispose()
        {
        }
    }
}
