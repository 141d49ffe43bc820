/*
 * Builds the category browsing screen: a header with cart and menu buttons, a search entry, and a
 * scroll view holding a carousel header layout above a two-column grid of parent categories, with
 * the shared menu and cart layouts parked off-screen. Tapping a category logs it, may show an
 * alert chosen by its ID or by the user's branch, and then asks the root page to load it.
 * Completing a search fetches results and opens the search page. The scroll offset is written to
 * the root page on every scroll and restored 50 ms after building, and SetScrollPos scrolls the
 * grid back to the last selected category. DisposePage removes the event handlers, disposes the
 * built category cells and detaches the views, and OnDisappearing skips it while MyDevice.shared
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using fenravio.Common.Objects;
using fenravio.Common.ViewCells;
using fenravio.Common.Headers;
using fenravio.Common.Utilities;
using fenravio.Common;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Microsoft.AppCenter.Analytics;
using Plugin.Connectivity;
using Raspberry.Common.Views;
using TwinTechs.Controls;
using XLabs2;
using XLabs2.Forms.Controls;

namespace fenravio.MainViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BrowseCategoriesPage : IPage
    {
        /// <summary>
        /// Grid of category cells whose ItemSelected event drives OnSelection; SetScrollPos scrolls
        /// it by item index.
        /// </summary>
        public GridView2 _gridView;
        /// <summary>
        /// Header layout above the grid that holds the favorites list and a carousel; while its
        /// carouselIsMoving flag is set, every navigation from this page first waits one second.
        /// </summary>
        public MainCategoryListHeaderLayout _categoryListViewHeaderAbsoluteLayout;

        private StackLayout mainStackLayout;
        private ScrollView mainScrollView;

        /// <summary>
        /// Both favorites methods only forward to the header layout, which InitializeBottomLayout
        /// creates during construction.
        /// </summary>
        public void RemoveProductFromFavorites(Product product)
        {
            _categoryListViewHeaderAbsoluteLayout.RemoveProductFromFavoriteList(product);
        }

        public void AddProductToFavorites(Product product)
        {
            _categoryListViewHeaderAbsoluteLayout.AddProductToFavoriteList(product);
        }

        protected override void OnDisappearing()
        {
            // While MyDevice.shared is true, the page keeps its views and handlers, and
            // base.OnDisappearing is not called either.
            if (MyDevice.shared)
                return;

            DisposePage();
            base.OnDisappearing();
        }

        public void DisposePage()
        {
            // Teardown mirrors InitializeLayout: the pan events registered on mainRelativeLayout
            // are removed first, then each handler is detached from the header, search and grid
            // before those views are disposed.
            MyDevice.rootPage.UnregisterPanEvents(mainRelativeLayout);

            Header.CartButtonClicked -= CartButtonTapped;
            Header.MenuButtonClicked -= MenuButtonTapped;
            Header.Dispose();
            search.SearchCompleted -= SearchEntryCompleted;
            search.Dispose();

            _gridView.ItemSelected -= OnSelection;
            _gridView.OnScroll -= OnScroll;

            // CategoryCellNew keeps a static list of the cells it has built; each is disposed and
            // the list emptied, so the next page instance starts with none.
            foreach (var categoryCellNew in CategoryCellNew.BuiltCells)
            {
                categoryCellNew.Dispose();
            }
            CategoryCellNew.BuiltCells.Clear();

            // Clearing header, source, template and binding context detaches the grid from the
            // shared CategoryModel list and from the header layout.
            _gridView.Header = null;
            _gridView.ItemsSource = null;
            _gridView.ItemTemplate = null;
            _gridView.BindingContext = null;

            // mainStackLayout and mainScrollView are set to null here, so DisposePage must run
            // only once per instance; a second call would reach the nulled stack layout.
            mainStackLayout.Children.Remove(_categoryListViewHeaderAbsoluteLayout);
            mainStackLayout.Children.Remove(_gridView);
            mainStackLayout = null;

            _categoryListViewHeaderAbsoluteLayout?.Dispose();
            mainScrollView.Content = null;
            mainScrollView = null;
        }

        private void MenuButtonTapped()
        {
            // Toggles the shared menu layout, passing it the middle layout and this page's root
            // layout.
            MyDevice.mMenuLayout.ActivateOrDeactivateMenu(mMidLayout, mMainLayout);
        }

        private void CartButtonTapped()
        {
            MyDevice.mCartLayout.ActivateOrDeactivateCart(mMidLayout, mainRelativeLayout);
        }

        public BrowseCategoriesPage()
        {
            InitializeComponent();

            // The base-class layout fields must point at this page's root and at the shared menu
            // and cart layouts before InitializeLayout runs.
            mMainLayout = mainRelativeLayout;
            mMenuLayout = MyDevice.mMenuLayout;
            mCartLayout = MyDevice.mCartLayout;
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            // mMidLayout holds the header, search entry and scroll view; it is added to the root
            // layout first, so the cart and menu layouts added later are drawn above it.
            this.mMidLayout = new MR.Gestures.RelativeLayout
            {
                Padding = 0
            };
            mainRelativeLayout.BackgroundColor = Color.FromRgb(245, 245, 245);
            mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            Header = new Header(MyDevice.CategoryHeaderColor, true, false, true, "", "ReceiptPage_Logo.png");
            Header.CartButtonClicked += CartButtonTapped;
            Header.MenuButtonClicked += MenuButtonTapped;
            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));

            search = new Search(MyDevice.CategoryHeaderColor, false, 73);
            search.SearchCompleted += SearchEntryCompleted;
            // The search entry sits directly under the header by following the header's bottom
            // edge.
            mMidLayout.Children.Add(search, Constraint.Constant(0), Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom));

            // The content scroll view is positioned relative to the search entry, so search must
            // exist before InitializeBottomLayout runs.
            InitializeCartLayout();
            InitializeBottomLayout();
            InitializeMenuLayout();
            MyDevice.rootPage.RegisterPanEvents(mainRelativeLayout);
        }

        private void InitializeMenuLayout()
        {
            // The menu starts shifted left by its own scaled width, entirely off-screen until it
            // is toggled.
            mainRelativeLayout.Children.Add(MyDevice.mMenuLayout, Constraint.Constant((MyDevice.GetScaledSize(MyDevice.mMenuLayout.mMenuWidth) * -1)), Constraint.Constant(0));
        }

        private async void OnSelection(object sender, GridEventArgs<object> e)
        {
            // An empty product-category dictionary blocks navigation; in that case a connection
            // alert appears, but only while the device reports a connection.
            if (ProductModel.mProductCategoryIDDictionary.Count > 0)
            {
                if (e == null)
                    return;
                var category = (Category)e.Value;

                if (category == null)
                    return;

                // Recorded before any alert, so SetScrollPos can return to this category even if
                // the user cancels.
                CategoryCellNew.lastSelectedCategory = category;

                // The tap is logged twice, to the analytics service from DependencyService and to
                // App Center, both with the category name.
                IAnalytics analytics = DependencyService.Get<IAnalytics>();
                analytics.LogFireBase("Category", new Dictionary<string,object>
                {
                    { "Name", category.Name}
                });
                Analytics.TrackEvent("Category", new Dictionary<string, string>
                {
                    {"Name", category.Name}
                });

                // Tobacco asks for confirmation and loads only on OK; fruits and meat show an
                // information alert and then always load; any other category when ActiveBranch is
                // -1 restarts at LoadingPage instead; every remaining category loads directly.
                if (category.CategoryID == ReleaseConfig.TOBACCO_ID)
                {
                    AlertClass alert = AlertModel.GetAlert(AlertType.TobaccoCategory_Enter);
                    bool ok = await DisplayAlert(alert.Title, alert.Message, alert.OkText, alert.CancelText);

                    if (ok) {
                        MyDevice.rootPage.ShowLoading();

                        if (_categoryListViewHeaderAbsoluteLayout.carouselIsMoving)
                            await Task.Delay(1000);

                        await MyDevice.rootPage.LoadCategory(category);
                    }
                }
                else if (category.CategoryID == ReleaseConfig.FRUITS_ID || category.CategoryID == ReleaseConfig.MEAT_ID)
                {
                    AlertClass alert = AlertModel.GetAlert(AlertType.Category_QuantityCanDiffer_Enter);
                    await DisplayAlert(alert.Title, alert.Message, alert.OkText);

                    MyDevice.rootPage.ShowLoading();

                    if (_categoryListViewHeaderAbsoluteLayout.carouselIsMoving)
                        await Task.Delay(1000);

                    await MyDevice.rootPage.LoadCategory(category);
                }
                else if (UserClassFunctions.GetUser().ActiveBranch == -1)
                {
                    AlertClass alert = AlertModel.GetAlert(AlertType.Restart_App_Alert);
                    await DisplayAlert(alert.Title, alert.Message, alert.OkText);

                    // Replacing MainPage drops this page along with the whole navigation stack.
                    Application.Current.MainPage = new LoadingPage();
                }
                else
                {
                    MyDevice.rootPage.ShowLoading();

                    if (_categoryListViewHeaderAbsoluteLayout.carouselIsMoving)
                        await Task.Delay(1000);

                    await MyDevice.rootPage.LoadCategory(category);
                }
            }
            else if (CrossConnectivity.Current.IsConnected)
            {
                AlertClass alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                await DisplayAlert(alert.Title, alert.Message, alert.OkText);
            }
        }

        private void InitializeBottomLayout()
        {
            _categoryListViewHeaderAbsoluteLayout = new MainCategoryListHeaderLayout(true);
            // Height is rows times cell size: 5 categories give Ceiling(5 / 2.0) = 3 rows, so 3 ×
            // scaled 310. Grid scrolling is off, so the outer ScrollView moves the grid and header
            // together.
            _gridView = new GridView2 {
                ItemTemplate = new DataTemplate(typeof(CategoryCellNew)),
                WidthRequest = MyDevice.GetScaledSize(632),
                ItemsSource = CategoryModel.ParentCategoryList,
                SelectionEnabled = false,
                IsScrollEnabled = false,
                IsEnabled = true,
                MaxItemsPerRow = 2,
                HeightRequest = Math.Ceiling(CategoryModel.ParentCategoryList.Count / 2.0) * MyDevice.GetScaledSize(310),
                ItemWidth = MyDevice.GetScaledSize(310),
                ItemHeight = MyDevice.GetScaledSize(310),
            };
            // Adds 30 units of bottom padding on iPhone X and later models.
            if(App.IsIPhoneXOrLatest)
                _gridView.Padding = new Thickness(0,0,0,30);
            _gridView.ItemSelected += OnSelection;

            this.mainStackLayout = new StackLayout
            {
                WidthRequest = MyDevice.GetScaledSize(642),
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = MyDevice.GetScaledSize(0)
            };
            mainStackLayout.Children.Add(_categoryListViewHeaderAbsoluteLayout);
            mainStackLayout.Children.Add(_gridView);
            
            this.mainScrollView = new ScrollView
            {
                WidthRequest = MyDevice.GetScaledSize(642),
                Orientation = ScrollOrientation.Vertical,
                Content = mainStackLayout,
            };
            mainScrollView.Scrolled += OnMainViewScrolled;

            // The saved offset is restored 50 ms later, once the content is in place;
            // OnMainViewScrolled keeps that saved value current.
            MyDevice.rootPage.DoAfterTime(50, () => 
                mainScrollView.ScrollToAsync(0, MyDevice.rootPage.mainScrollPosition, true));

            // The scroll view starts at the bottom of the search entry and reaches the screen
            // bottom minus scaled 8.
            mMidLayout.Children.Add(mainScrollView, Constraint.Constant(0), Constraint.RelativeToView(search, (parent, sibling) => sibling.Bounds.Bottom), Constraint.Constant(MyDevice.GetScaledSize(642)), Constraint.RelativeToView(search, (parent, sibling) => MyDevice.ScreenHeight - sibling.Bounds.Bottom - MyDevice.GetScaledSize(8)));
        }

        private void OnScroll(object sender, ControlScrollEventArgs e)
        {
        }

        private void OnMainViewScrolled(object sender, ScrolledEventArgs e)
        {
            MyDevice.rootPage.mainScrollPosition = e.ScrollY;
        }

        private void InitializeCartLayout()
        {
            // The cart starts at x = ScreenWidth, just past the right edge of the screen.
            mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
        }

        /// <summary>
        /// On a valid query the loading view is shown and ProductModel.mSearchProductList is
        /// filled; an empty result hides loading and shows a not-found alert, and otherwise the
        /// search page opens with the query after the carousel wait.
        /// </summary>
        private async void SearchEntryCompleted(CustomizableEntry searchEntry)
        {
            // The query must have at least 3 characters and must not match the placeholder text or
            // the hint; otherwise the entry shows the hint instead of searching.
            if (searchEntry.Text != null && searchEntry.Text.Length >= 3 && searchEntry.Text != searchEntry.Placeholder && searchEntry.Text != "Must be longer than 2 characters!")
            {
                MyDevice.rootPage.ShowLoading();
                await ProductModel.PopulateSearchProductList(searchEntry.Text);
                if (ProductModel.mSearchProductList.Count == 0)
                {
                    MyDevice.rootPage.HideLoading();
                    AlertClass alert = AlertModel.GetAlert(AlertType.Search_NotFound_Alert);
                    await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                }
                else
                {
                    if (_categoryListViewHeaderAbsoluteLayout.carouselIsMoving)
                        await Task.Delay(1000);

                    MyDevice.rootPage.LoadSearchPage(searchEntry.Text);
                }
            }
            else
            {
                searchEntry.Text = "Must be longer than 2 characters!";
            }
        }

        public void SetScrollPos()
        {
            // Nothing is restored until a category has been tapped.
            if (CategoryCellNew.lastSelectedCategory == null) return;


            var categoryList = CategoryModel.ParentCategoryList;
            int index = categoryList.IndexOf(CategoryCellNew.lastSelectedCategory);
            // On iOS the index first moves forward by one unless it is the last, and the scroll
            // runs 50 ms later. For example, index 2 becomes 3, which is odd, so item 3 is
            // targeted; index 3 becomes 4, which is even, so item 3 again. Both cells of a row end
            // on the same target.
            if (Device.RuntimePlatform == "iOS")
            {
                if (index < categoryList.Count - 1)
                    index++;
                
                if (index % 2 == 0)
                {
                    MyDevice.rootPage.DoAfterTime(50, () => 
                        _gridView?.ScrollToItemWithIndex(index - 1, animated: false));
                }
                else
                {
                    MyDevice.rootPage.DoAfterTime(50, () => 
                        _gridView?.ScrollToItemWithIndex(index, animated: false));
                }
            }
            else
            {
                // On other platforms an even index targets the next cell (the same row) and an odd
                // index, or the last one, targets itself, with no delay.
                if (index % 2 == 0 && index + 1 < categoryList.Count)
                {
                    _gridView?.ScrollToItemWithIndex(index + 1, animated: false);
                }
                else
                {
                    _gridView?.ScrollToItemWithIndex(index, animated: false);
                }
            }
        }
    }
}
