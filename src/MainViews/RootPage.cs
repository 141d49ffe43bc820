using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using Parse;
using Xamarin.Forms;
using fenravio.Common;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Location;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using fenravio.UserRegistration;

namespace fenravio.MainViews
{
    /// <summary>
    /// Navigation hub, created once by LoadingPage as MyDevice.rootPage. Each Load/Open/GoTo
    /// member shows the page of its job as Application.Current.MainPage and remembers the way
    /// back. Pages throw their content away when they disappear, so going back builds the earlier
    /// page again.
    /// </summary>
    public class RootPage
    {
        private class HistoryEntry
        {
            public Type PageType;
            public Func<Page> Create;
            public bool UsesSharedLayouts;
            public Page Page;
        }

        private readonly List<HistoryEntry> _history = new List<HistoryEntry>();
        private readonly Dictionary<MR.Gestures.RelativeLayout, PanGestureRecognizer> _panRecognizers =
            new Dictionary<MR.Gestures.RelativeLayout, PanGestureRecognizer>();

        public readonly IProgressDialog loadingDialog;

        /// <summary>
        /// CustomPopups register here when created and leave when destroyed; back closes the last.
        /// </summary>
        public Queue<CustomPopup> PopupQueue = new Queue<CustomPopup>();

        /// <summary>
        /// Scroll offset of the categories page, kept so the page opens where it was left.
        /// </summary>
        public double mainScrollPosition;

        /// <summary>
        /// "Settings" while the user is inside the settings pages (profile, addresses), whose back
        /// buttons then return there.
        /// </summary>
        public string mCurrentPageParent;

        /// <summary>
        /// When set, the next categories page opens with the cart panel open.
        /// </summary>
        public bool ShouldCartOpen;

        public RootPage()
        {
            loadingDialog = UserDialogs.Instance.Loading("Loading", null, null, false, MaskType.Black);
        }

        #region Loading and helpers

        public void ShowLoading()
        {
            loadingDialog.Show();
        }

        public void HideLoading()
        {
            loadingDialog.Hide();
        }

        /// <summary>
        /// Runs the action once on the main thread after the given milliseconds.
        /// </summary>
        public void DoAfterTime(int milliseconds, Action action)
        {
            Device.StartTimer(TimeSpan.FromMilliseconds(milliseconds), () =>
            {
                action();
                return false;
            });
        }

        /// <summary>
        /// A horizontal pan on the page opens the side menu (to the right) or the cart (to the
        /// left), or closes whichever of them is open.
        /// </summary>
        public void RegisterPanEvents(MR.Gestures.RelativeLayout layout)
        {
            if (layout == null || _panRecognizers.ContainsKey(layout))
                return;

            var recognizer = new PanGestureRecognizer();
            recognizer.PanUpdated += OnPanUpdated;
            layout.GestureRecognizers.Add(recognizer);
            _panRecognizers[layout] = recognizer;
        }

        public void UnregisterPanEvents(MR.Gestures.RelativeLayout layout)
        {
            if (layout == null || !_panRecognizers.TryGetValue(layout, out var recognizer))
                return;

            recognizer.PanUpdated -= OnPanUpdated;
            layout.GestureRecognizers.Remove(recognizer);
            _panRecognizers.Remove(layout);
        }

        private double _panTotalX;

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (e.StatusType == GestureStatus.Running)
            {
                _panTotalX = e.TotalX;
                return;
            }
            if (e.StatusType != GestureStatus.Completed)
                return;

            var page = MyDevice.currentPage;
            var mainLayout = sender as MR.Gestures.RelativeLayout;
            if (page?.mMidLayout == null || MyDevice.mMenuLayout == null || MyDevice.mCartLayout == null)
                return;

            if (_panTotalX > MyDevice.SwipeDistance)
            {
                if (MyDevice.mCartLayout.IsCartOpen)
                    MyDevice.mCartLayout.ClosePanCart(page.mMidLayout, mainLayout);
                else if (!MyDevice.mMenuLayout.IsMenuOpen)
                    MyDevice.mMenuLayout.OpenPanMenu(page.mMidLayout, mainLayout);
            }
            else if (_panTotalX < -MyDevice.SwipeDistance)
            {
                if (MyDevice.mMenuLayout.IsMenuOpen)
                    MyDevice.mMenuLayout.ClosePanMenu(page.mMidLayout, mainLayout);
                else if (!MyDevice.mCartLayout.IsCartOpen)
                    MyDevice.mCartLayout.OpenPanCart(page.mMidLayout, mainLayout);
            }
            _panTotalX = 0;
        }

        #endregion

        #region Navigation core

        /// <summary>
        /// The side menu and the cart panel are shared by all pages; they are made when the first
        /// page that shows them opens (the cart reads the initialised Cart).
        /// </summary>
        private static void EnsureSharedLayouts()
        {
            if (MyDevice.mCartLayout == null)
                MyDevice.mCartLayout = new CartLayout();
            if (MyDevice.mMenuLayout == null)
                MyDevice.mMenuLayout = new MenuLayout();
        }

        /// <summary>
        /// A view has one parent: the shared layouts leave the old page before the new page adds
        /// them.
        /// </summary>
        private static void DetachSharedLayouts()
        {
            if (MyDevice.mMenuLayout?.Parent is Layout<View> menuParent)
                menuParent.Children.Remove(MyDevice.mMenuLayout);
            if (MyDevice.mCartLayout?.Parent is Layout<View> cartParent)
                cartParent.Children.Remove(MyDevice.mCartLayout);
        }

        /// <summary>
        /// Opens a page and records it. A home page (categories, login) starts a new history; a
        /// page already in the history cuts the history back to it, so back never loops.
        /// </summary>
        private void Open<T>(Func<T> create, bool isHome = false, bool usesSharedLayouts = true) where T : Page
        {
            if (isHome)
            {
                _history.Clear();
            }
            else
            {
                var index = _history.FindIndex(x => x.PageType == typeof(T));
                if (index >= 0)
                    _history.RemoveRange(index, _history.Count - index);

                // The profile, e-mail, password and address pages lead to one another; each
                // replaces the other, so back returns to the page they were opened from.
                if (IsSettingsChild(typeof(T)))
                {
                    while (_history.Count > 0 && IsSettingsChild(_history.Last().PageType))
                        _history.RemoveAt(_history.Count - 1);
                }
            }

            var entry = new HistoryEntry { PageType = typeof(T), Create = () => create(), UsesSharedLayouts = usesSharedLayouts };
            _history.Add(entry);
            Show(entry);
        }

        private void Show(HistoryEntry entry)
        {
            if (entry.UsesSharedLayouts)
                EnsureSharedLayouts();
            DetachSharedLayouts();

            // As on a phone, the page left behind disappears before the next page builds its
            // cells (the search page unhooks every product cell when it disappears).
            Application.Current.MainPage?.SendDisappearing();
            var page = entry.Create();
            entry.Page = page;
            Application.Current.MainPage = page;

            // The menu and cart panels act on the current page's layouts, so only a page that has
            // them becomes the current page.
            if (page is IPage iPage && iPage.mMidLayout != null)
                MyDevice.currentPage = iPage;

            HideLoading();
        }

        /// <summary>
        /// Returns to the page before the current one, built anew. A page opened outside the root
        /// page (e.g. an address page) returns to the last page opened here.
        /// </summary>
        public void GoBack(bool animated = true)
        {
            var top = _history.LastOrDefault();
            if (top != null && top.Page != Application.Current.MainPage)
            {
                Show(top);
                return;
            }

            if (_history.Count >= 2)
            {
                _history.RemoveAt(_history.Count - 1);
                var previous = _history.Last();
                if (previous.PageType != typeof(SettingsPage) && !IsSettingsChild(previous.PageType))
                    mCurrentPageParent = null;
                Show(previous);
                return;
            }

            if (ParseUser.CurrentUser == null && UserClassFunctions.GetActiveBranchFromUser() == -1)
                GoToLoginPage();
            else
                LoadCategoriesPage();
        }

        private static bool IsSettingsChild(Type pageType)
        {
            return pageType == typeof(RegistrationStepOnePage) || pageType == typeof(ChangeEmailPage) ||
                   pageType == typeof(ChangePasswordPage) || pageType == typeof(EditAddressPage);
        }

        #endregion

        #region Pages

        public void GoToLoginPage()
        {
            mCurrentPageParent = null;
            Open(() => new LoginPage(), isHome: true, usesSharedLayouts: false);
        }

        /// <summary>
        /// The catalogue home. With ShouldCartOpen set, the cart panel opens on it.
        /// </summary>
        public void LoadCategoriesPage()
        {
            mCurrentPageParent = null;
            Open(() => new BrowseCategoriesPage(), isHome: true);

            if (ShouldCartOpen && MyDevice.currentPage is BrowseCategoriesPage page)
                DoAfterTime(100, () => MyDevice.mCartLayout.ActivateOrDeactivateCart(page.mMidLayout, page.mMainLayout));
        }

        /// <summary>
        /// The home of a signed-in user.
        /// </summary>
        public void GoToMainPage()
        {
            LoadCategoriesPage();
        }

        /// <summary>
        /// Brings the category's prices and stock for the active branch up to date, applies the
        /// promotions to them again, then shows its products.
        /// </summary>
        public async Task LoadCategory(Category category)
        {
            try
            {
                await ProductBranchInfoModel.FetchProductBranchInfosByCategory(category.CategoryID);
                ProductModel.PopulateProductDictionaries();
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);
            }

            mCurrentPageParent = null;
            Open(() => new BrowseProductsPage(category));
        }

        public void LoadProductDetailPage()
        {
            Open(() => new ProductDetailPage());
        }

        public void LoadSearchPage(string searchString, string categoryId = "")
        {
            mCurrentPageParent = null;
            Open(() => new SearchPage(searchString, categoryId));
        }

        public void LoadPromotionsPage()
        {
            mCurrentPageParent = null;
            Open(() => new PromotionsPage());
        }

        public void LoadPromotionDetailPage()
        {
            Open(() => new PromotionDetailPage());
        }

        /// <summary>
        /// The shop's information; its list shows the branches.
        /// </summary>
        public void LoadStoreInfoPage()
        {
            mCurrentPageParent = null;
            Open(() => new StoreInfo());
        }

        public void LoadBranchesInfoPage()
        {
            mCurrentPageParent = null;
            Open(() => new StoreInfo());
        }

        public void LoadSettingsPage()
        {
            mCurrentPageParent = "Settings";
            Open(() => new SettingsPage());
        }

        public void LoadFavoritesPage()
        {
            mCurrentPageParent = null;
            Open(() => new FavoritesPage());
        }

        public void LoadTrackPage()
        {
            mCurrentPageParent = null;
            Open(() => new TrackHistoryPage());
        }

        /// <summary>
        /// An order's receipt; null shows the cart as a new order.
        /// </summary>
        public void LoadReceiptPage(ParseObject order)
        {
            Open(() => new ReceiptView(order));
        }

        /// <summary>
        /// Registration, or the profile of the signed-in user.
        /// </summary>
        public void OpenSignup()
        {
            Open(() => new RegistrationStepOnePage(), usesSharedLayouts: false);
        }

        /// <summary>
        /// The address step after registering.
        /// </summary>
        public void OpenSignup2()
        {
            Open(() => new EditAddressPage(false), usesSharedLayouts: false);
        }

        public void OpenChangeEmail()
        {
            Open(() => new ChangeEmailPage(), usesSharedLayouts: false);
        }

        public void OpenChangePassword()
        {
            Open(() => new ChangePasswordPage(), usesSharedLayouts: false);
        }

        #endregion
    }
}
