/*
 * Shows product search results grouped by parent category. Products from
 * ProductModel.mSearchProductList are bucketed into mProductDictionary and flattened into
 * mProductList for a two-column grid, with each group's start index kept in mCategoryIndexList. A
 * horizontal strip of category labels is built from the same dictionary with the same filter, so
 * tab i, underline i, tap recognizer i and mCategoryIndexList[i] all refer to one category.
 * Tapping or swiping a tab scrolls the grid to that category, and scrolling the grid moves the
 * underline; both go through mActiveButtonIndex. The page also hosts the shared menu and cart
 * layouts, opens a fresh search page for new queries, and Dispose detaches its handlers when it
 * disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using XLabs2.Forms.Controls;

using Raspberry.Common.Views;

using fenravio.Common;
using fenravio.Common.Utilities;
using fenravio.Common.Objects;
using fenravio.Common.Headers;
using fenravio.Common.Views;

using fenravio.Models.Remote;
using fenravio.Models.Local;
using fenravio.Common.CustomRenderers;
using FFImageLoading.Forms;

namespace fenravio.MainViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPage : IPage
    {
        /// <summary>
        /// Category tab labels, one per non-empty category, in dictionary enumeration order; an
        /// index into this list is the category position shared with mBoxViewList,
        /// subCategoryTapRecognizers and mCategoryIndexList.
        /// </summary>
        private List<Label> mButtonList;
        private string mSearchString;
        /// <summary>
        /// Position of the highlighted tab; starts at 0 and is changed by taps, swipes and grid
        /// scrolling.
        /// </summary>
        private int mActiveButtonIndex;

        private GridView2 ProductGrid;
        private SubCategoryScrollView SubcategoryScrollView;
        private StackLayout SubCategoryStackLayout;

        private List<BoxView> mBoxViewList;
        /// <summary>
        /// The one underline currently shown; set to the first underline in
        /// PopulateSubCategoryButtons and left null when there are no tabs.
        /// </summary>
        private BoxView mEnabledBoxView;

        /// <summary>
        /// Kept parallel to mButtonList so Dispose can detach each recognizer from the label at the
        /// same index.
        /// </summary>
        private List<TapGestureRecognizer> subCategoryTapRecognizers;

        /// <summary>
        /// When MyDevice.shared is set this returns before any cleanup and before
        /// base.OnDisappearing is called.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (MyDevice.shared) {
                return;
            }
            // Dispose is async void and first awaits a 50 ms delay, so this call returns at once;
            // the cell cleanup and base.OnDisappearing below run before the page's own handlers
            // are detached.
            Dispose();
            foreach (var productCell in ProductCellNew.BuiltCells)
            {
                productCell.RemoveTapRecognizers();
            }

            ProductCellNew.BuiltCells.Clear();
            base.OnDisappearing();
        }
        /// <summary>
        /// Undoes the subscriptions made while building the page (header, search bar, pan and
        /// swipe, grid scroll, tab taps) and then empties the grid source and every data list;
        /// callers cannot await it.
        /// </summary>
        public async void Dispose()
        {
            await Task.Delay(50);
            Header.CartButtonClicked -= CartButtonTapped;
            Header.MenuButtonClicked -= MenuButtonTapped;
            Header.Dispose();

            search.SearchCompleted -= SearchEntryCompleted;
            search.Dispose();

            // Pairs with RegisterPanEvents at the end of InitializeLayout.
            MyDevice.rootPage.UnregisterPanEvents(mainRelativeLayout);
            mainRelativeLayout.Swiped -= OnLayoutSwiped;

            ProductGrid.OnScroll -= OnScrolled;
            // Relies on subCategoryTapRecognizers having one entry per label, as
            // PopulateSubCategoryButtons adds them together.
            for (int i = 0; i < mButtonList.Count; i++)
            {
                subCategoryTapRecognizers[i].Tapped -= SubCategoryTapped;
                mButtonList[i].GestureRecognizers.Remove(subCategoryTapRecognizers[i]);
                subCategoryTapRecognizers[i] = null;
            }
            subCategoryTapRecognizers.Clear();

            // mProductList is the grid's ItemsSource, so the grid is detached from it before the
            // list is cleared.
            ProductGrid.ItemsSource = null;
            ProductGrid.ItemTemplate = null;
            ProductGrid.BindingContext = null;
            mButtonList.Clear();

            mProductList.Clear();
            mCategoryIndexList.Clear();

            mTopSellingProductList.Clear();

            foreach (var list in mProductDictionary.Values)
            {
                list.Clear();
            }
            mProductDictionary.Clear();
        }

        /// <summary>
        /// Groups in-store search results by ParentCategory with exact, case-sensitive keys; its
        /// enumeration order decides the order of both the tabs and the grid sections.
        /// </summary>
        private Dictionary<string, List<Product>> mProductDictionary = new Dictionary<string, List<Product>>(StringComparer.Ordinal);
        private List<Product> mProductList = new List<Product>();
        /// <summary>
        /// Start index in mProductList of each category group, in the same order as the tabs.
        /// </summary>
        private List<int> mCategoryIndexList = new List<int>();

        private List<Product> mTopSellingProductList = new List<Product>();

        /// <summary>
        /// Shows the loading indicator first; on a valid query it waits for the search to finish,
        /// then either shows the not-found alert or opens a new search page with the query and an
        /// empty category id. A short query only replaces the entry text with the warning.
        /// </summary>
        private async void SearchEntryCompleted(CustomizableEntry searchEntry)
        {
            MyDevice.rootPage.ShowLoading();
            // Queries need at least three characters. The placeholder and warning checks stop
            // their text from being sent as a query.
            if (searchEntry.Text.Length >= 3 && searchEntry.Text != searchEntry.Placeholder && searchEntry.Text != "Must be longer than 2 characters!")
            {
                // Fills the list that PopulateSearch reads when the next SearchPage is
                // constructed.
                await ProductModel.PopulateSearchProductList(searchEntry.Text);

                if (ProductModel.mSearchProductList.Count == 0)
                {
                    MyDevice.rootPage.HideLoading();

                    AlertClass alert = AlertModel.GetAlert(AlertType.Search_NotFound_Alert);
                    await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                }
                else
                {
                    MyDevice.rootPage.LoadSearchPage(searchEntry.Text, "");
                }
            }
            else
            {
                MyDevice.rootPage.HideLoading();
                searchEntry.Text = "Must be longer than 2 characters!";
            }
        }
        /// <summary>
        /// PopulateSearch must run before InitializeLayout, because the tabs and the grid are built
        /// from the dictionary and lists it fills.
        /// </summary>
        public SearchPage(string searchString, string categoryId)
        {
            InitializeComponent();
            mSearchString = searchString;

            mBoxViewList = new List<BoxView>();
            mButtonList = new List<Label>();
            subCategoryTapRecognizers = new List<TapGestureRecognizer>();
            PopulateSearch();
            InitializeLayout();
            
            // Read later by the cart and menu tap handlers; assigned once the layout exists.
            mMainLayout = mainRelativeLayout;
            mMenuLayout = MyDevice.mMenuLayout;
            mCartLayout = MyDevice.mCartLayout;
            MyDevice.currentPage = this;
        }

        /// <summary>
        /// mMidLayout holds the header, search bar, tabs and grid. The cart and menu are added to
        /// mainRelativeLayout after it, so they are drawn above it.
        /// </summary>
        private void InitializeLayout()
        {
            mMidLayout = new MR.Gestures.RelativeLayout();
            mainRelativeLayout.Swiped += OnLayoutSwiped;

            mainRelativeLayout.BackgroundColor = Color.FromRgb(248, 248, 248);
            mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            if (App.IsIPhoneXOrLatest)
            {
                mainRelativeLayout.Margin = new Thickness(0, 0, 0, -20);
            }

            // Order matters: the search bar is positioned from Header's bottom, and the tabs and
            // grid from the search bar's bottom, so those two must exist first; EventHandlers
            // needs ProductGrid from InitializeBottomLayout.
            InitializeHeaderLayout();
            InitializeHeader();
            InitializeSubCategoriesLayout();
            InitializeCartLayout();
            InitializeBottomLayout();
            InitializeMenuLayout();

            EventHandlers();
            MyDevice.rootPage.RegisterPanEvents(mainRelativeLayout);
        }

        private void InitializeHeaderLayout()
        {
            Header = new Header(MyDevice.CategoryHeaderColor, true, false, true, "Search", "", Color.White, MyDevice.FontTypes.MyriadProRegular, 32, TextAlignment.Center, default(Color), 87);
            // Both handlers are removed again in Dispose.
            Header.CartButtonClicked += CartButtonTapped;
            Header.MenuButtonClicked += MenuButtonTapped;
            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));
        }

        private void InitializeHeader()
        {
            search = new Search(MyDevice.ProductHeaderColor, true, 73, Color.FromRgb(107, 107, 107));
            search.SearchCompleted += SearchEntryCompleted;
            mMidLayout.Children.Add(search, Constraint.Constant(0), Constraint.RelativeToView(Header, (parent, sibling) => {
                return sibling.Bounds.Bottom;
            }));
        }

        private void InitializeCartLayout()
        {
            // Starts just past the right screen edge, at x = ScreenWidth.
            mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
        }

        private void InitializeMenuLayout()
        {
            // Starts off the left edge, shifted left by the menu's scaled width.
            mainRelativeLayout.Children.Add(MyDevice.mMenuLayout, Constraint.Constant(MyDevice.GetScaledSize(MyDevice.mMenuLayout.mMenuWidth) * -1), Constraint.Constant(0));
        }

        /// <summary>
        /// Needs mProductDictionary to be populated already, since the tabs come from it.
        /// </summary>
        private void InitializeSubCategoriesLayout()
        {
            SubCategoryStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(MyDevice.GetScaledSize(15), 0, 0, 0),
                Spacing = 0
            };

            PopulateSubCategoryButtons();

            SubcategoryScrollView = new SubCategoryScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                Content = SubCategoryStackLayout
            };

            mMidLayout.Children.Add(SubcategoryScrollView, Constraint.Constant(0), Constraint.RelativeToView(search, (parent, sibling) =>
            {
                return sibling.Bounds.Bottom;
            }), Constraint.Constant(MyDevice.ScreenWidth));

            // With no categories the strip is both hidden and disabled, leaving the band above the
            // grid empty.
            if (mProductDictionary.Count <= 0)
            {
                SubcategoryScrollView.IsEnabled = false;
                SubcategoryScrollView.IsVisible = false;
            }
        }
        
        /// <summary>
        /// For each non-empty category known to CategoryModel, adds a " - " separator (except
        /// before the first), an uppercased label padded with spaces, a hidden underline and a tap
        /// recognizer. For example, categories X and Y give "X", " - ", "Y".
        /// </summary>
        private void PopulateSubCategoryButtons()
        {
            mButtonList.Clear();
            mBoxViewList.Clear();
            mTopSellingProductList.Clear();

            bool hasPreviousCategory = false;

            foreach (var kvp in mProductDictionary)
            {
                // Same filter PopulateProducts applied when grouping, which keeps tab i in line
                // with mCategoryIndexList[i].
                if(kvp.Value.Count > 0 && CategoryModel.CategoryDictionary.ContainsKey(kvp.Key))
                {
                    if(kvp.Key == "Top Selling")
                    {
                        mTopSellingProductList = kvp.Value;
                    }

                    // hasPreviousCategory turns true after the first category, so a " - "
                    // separator goes before every entry except the first.
                    if (hasPreviousCategory)
                    {
                        RelativeLayout subCategoryButtonParent = new RelativeLayout { BackgroundColor = Color.Transparent };
                        CustomizableLabel subCategorySeperator = new CustomizableLabel
                        {
                            VerticalOptions = LayoutOptions.Center,
                            BackgroundColor = Color.Transparent,
                            Text = " - ",
                            TextColor = MyDevice.SubCategoryLayoutSeperatorTextColor,
                            FontSize = MyDevice.GetScaledSize(30),
                            HeightRequest = MyDevice.GetScaledSize(60),
                            LineBreakMode = LineBreakMode.NoWrap,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            FontType = MyDevice.FontTypes.MyriadProRegular
                        };
                        subCategoryButtonParent.Children.Add(subCategorySeperator, Constraint.Constant(0), Constraint.Constant(0));
                        SubCategoryStackLayout.Children.Add(subCategoryButtonParent);
                    }
                    else
                    {
                        hasPreviousCategory = true;
                    }

                    RelativeLayout subCategoryParent = new RelativeLayout { BackgroundColor = Color.Transparent };
                    CustomizableLabel subCategoryLabel = new CustomizableLabel
                    {
                        VerticalOptions = LayoutOptions.Center,
                        BackgroundColor = Color.Transparent,
                        TextColor = MyDevice.SubCategoryLayoutTextColor,
                        Text = " " + CategoryModel.CategoryDictionary[kvp.Key].Name.ToUpper() + " ",
                        FontSize = MyDevice.GetScaledSize(30),
                        HeightRequest = MyDevice.GetScaledSize(60),
                        LineBreakMode = LineBreakMode.NoWrap,
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        FontType = MyDevice.FontTypes.MyriadProRegular
                    };
                    
                    BoxView subCategoryUnderline = new BoxView();
                    subCategoryUnderline.HeightRequest = MyDevice.SubCategoryLayoutUnderlineHeight;
                    subCategoryUnderline.Color = MyDevice.SubCategoryLayoutTextUnderlineColor;
                    subCategoryUnderline.IsVisible = false;
                    mBoxViewList.Add(subCategoryUnderline);

                    mButtonList.Add(subCategoryLabel);

                    subCategoryParent.Children.Add(subCategoryLabel, Constraint.Constant(0), Constraint.Constant(0));
                    // The underline aligns with the label's left edge, sits 14 scaled units above
                    // its bottom, and is 5 scaled units narrower than it.
                    subCategoryParent.Children.Add(subCategoryUnderline, Constraint.RelativeToView(subCategoryLabel, (parent, sibling) => {
                        return sibling.Bounds.Left + MyDevice.GetScaledSize(0);
                    }), Constraint.RelativeToView(subCategoryLabel, (parent, sibling) => {
                        return sibling.Bounds.Bottom - MyDevice.GetScaledSize(14);
                    }), Constraint.RelativeToView(subCategoryLabel, (parent, sibling) => {
                        return sibling.Bounds.Width - MyDevice.GetScaledSize(5);
                    }));
        
                    // The recognizer is kept in the list so Dispose can detach it from the label
                    // with the same index.
                    subCategoryTapRecognizers.Add(new TapGestureRecognizer());
                    subCategoryTapRecognizers[subCategoryTapRecognizers.Count - 1].Tapped += SubCategoryTapped;
                    subCategoryLabel.GestureRecognizers.Add(subCategoryTapRecognizers[subCategoryTapRecognizers.Count - 1]);

                    SubCategoryStackLayout.Children.Add(subCategoryParent);
                }
            }

            // The first tab starts underlined because the grid opens at the first category.
            if(mButtonList.Count > 0)
            {
                mEnabledBoxView = mBoxViewList[0];
                mEnabledBoxView.IsVisible = true;
            }
        }

        /// <summary>
        /// CurrentRow * 2 turns a row into the index of its first item, since the grid has two
        /// items per row. With starts [0, 6, 11] and tab 0 active, scrolling down to row 3 gives 6
        /// &gt;= 6, so tab 1 activates. Scrolling up at row 3 with tab 1 active gives 6 &lt;= 6, so
        /// it returns to tab 0.
        /// </summary>
        private void OnScrolled(object sender, TwinTechs.Controls.ControlScrollEventArgs e)
        {
            if (e.Delta > 0)
            {
                // Stops at the last category, which has no next start index.
                if (mActiveButtonIndex + 1 != mCategoryIndexList.Count)
                {
                    int index = mCategoryIndexList[mActiveButtonIndex + 1];
                    if (e.CurrentRow * 2 >= index)
                    {
                        mActiveButtonIndex++;
                        ChangeSelectedButton();
                    }
                }
            }
            else if (e.Delta < 0)
            {
                if (mActiveButtonIndex != 0)
                {
                    if (mCategoryIndexList.Count > mActiveButtonIndex)
                    {
                        int index = mCategoryIndexList[mActiveButtonIndex];

                        if (e.CurrentRow * 2 <= index)
                        {
                            mActiveButtonIndex--;
                            ChangeSelectedButton();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing while the menu or cart is open. A left swipe selects the next tab and a
        /// right swipe the previous one, stopping at either end; FocusSelectedButton then scrolls
        /// the grid.
        /// </summary>
        public void OnLayoutSwiped(object sender, MR.Gestures.SwipeEventArgs e)
        {
            if (MyDevice.mMenuLayout.IsMenuOpen || MyDevice.mCartLayout.IsCartOpen)
            {
                return;
            }

            Point startPoint = new Point(0, 0);
            if (e.Direction == MR.Gestures.Direction.Left)
            {
                if (mActiveButtonIndex + 1 >= mButtonList.Count)
                {
                    return;
                }

                mActiveButtonIndex++;
                FocusSelectedButton(mButtonList[mActiveButtonIndex]);
                return;
            }
            else if (e.Direction == MR.Gestures.Direction.Right)
            {
                if (mActiveButtonIndex == 0)
                {
                    return;
                }

                mActiveButtonIndex--;
                FocusSelectedButton(mButtonList[mActiveButtonIndex]);
                return;
            }

            if (startPoint.X != 0 && e.Direction == MR.Gestures.Direction.NotClear)
            {
                if (startPoint.X < -MyDevice.SwipeDistance)
                {
                    if (mActiveButtonIndex + 1 == mButtonList.Count)
                    {
                        return;
                    }

                    mActiveButtonIndex++;
                }
                else if (startPoint.X > MyDevice.SwipeDistance)
                {
                    if (mActiveButtonIndex == 0)
                    {
                        return;
                    }

                    mActiveButtonIndex--;
                }

                FocusSelectedButton(mButtonList[mActiveButtonIndex]);
            }
        }

        private void SubCategoryTapped(object sender, EventArgs e)
        {
            // The sender is the label the recognizer was attached to in
            // PopulateSubCategoryButtons.
            Label button = sender as Label;
            FocusSelectedButton(button);
        }

        /// <summary>
        /// selectedButton must be in mButtonList, otherwise IndexOf gives -1. Scrolls the grid
        /// without animation. On iOS it goes to the group's start, except that a start of 2 becomes
        /// 0. Elsewhere it goes to start + 2, except that the first group (0 + 2) becomes 0. With
        /// starts [0, 2, 7], iOS scrolls to 0, 0, 7 and other platforms to 0, 4, 9.
        /// </summary>
        private void FocusSelectedButton(Label selectedButton)
        {
            int index;
            if (Device.OS == TargetPlatform.iOS)
            {
                index = mButtonList.IndexOf(selectedButton);
                mActiveButtonIndex = index;

                int pos = mCategoryIndexList[mActiveButtonIndex];
                pos = pos == 2 ? 0 : pos;
                ProductGrid?.ScrollToItemWithIndex(pos, false);
                mActiveButtonIndex = index;
                ChangeSelectedButton();
                return;
            }
            mActiveButtonIndex = mButtonList.IndexOf(selectedButton);

            int position = mCategoryIndexList[mActiveButtonIndex] + 2;
            position = position == 2 ? 0 : position;
            ProductGrid?.ScrollToItemWithIndex(position, false);

            ChangeSelectedButton();
        }

        /// <summary>
        /// Hides the previous underline, shows the one at mActiveButtonIndex and centres its tab in
        /// the strip. Requires mEnabledBoxView to be set, which means at least one tab exists.
        /// </summary>
        private void ChangeSelectedButton()
        {
            mEnabledBoxView.IsVisible = false;
            mEnabledBoxView = mBoxViewList[mActiveButtonIndex];
            mEnabledBoxView.IsVisible = true;
            // Not awaited; the strip scroll finishes on its own.
            SubcategoryScrollView.ScrollToAsync(mEnabledBoxView, ScrollToPosition.Center, false);
        }

        /// <summary>
        /// Two 306-wide columns in a 636-wide grid, all scaled. ItemsSource is mProductList itself,
        /// already filled by PopulateProducts.
        /// </summary>
        private void InitializeBottomLayout()
        {
            ProductGrid = new GridView2
            {
                ItemTemplate = new DataTemplate(typeof(ProductCellNew)),
                WidthRequest = MyDevice.GetScaledSize(636),
                RowSpacing = MyDevice.GetScaledSize(10),
                ItemWidth = MyDevice.GetScaledSize(306),
                ItemHeight = MyDevice.GetScaledSize(367),
                SelectionEnabled = false,
                IsScrollEnabled = true,
                MaxItemsPerRow = 2,
                ItemsSource = mProductList,
                HorizontalOptions = LayoutOptions.Center,
                ContentPaddingLeft = 0,
                Padding = new Thickness(0)
            };


            // The top is 64 scaled units below the search bar, leaving the band where the tab
            // strip is placed. The height fills the rest of the screen.
            mMidLayout.Children.Add(ProductGrid, Constraint.Constant(MyDevice.GetScaledSize(2)), Constraint.RelativeToView(search, (parent, sibling) =>
            {
                return sibling.Bounds.Bottom + MyDevice.GetScaledSize(64);
            }), Constraint.Constant(MyDevice.GetScaledSize(636)), Constraint.RelativeToView(search, (parent, sibling) =>
            {
                return MyDevice.ScreenHeight - sibling.Bounds.Bottom - MyDevice.GetScaledSize(64);
            }));
        }

        /// <summary>
        /// Only the grid scroll is wired here; the header, search and tab handlers are attached
        /// where those controls are created.
        /// </summary>
        private void EventHandlers()
        {
            ProductGrid.OnScroll += OnScrolled;
        }

        void CartButtonTapped()
        {
            // mCartLayout and mMidLayout are both set during construction, before any tap can
            // arrive.
            mCartLayout.ActivateOrDeactivateCart(mMidLayout, mainRelativeLayout);
        }

        void MenuButtonTapped()
        {
            mMenuLayout.ActivateOrDeactivateMenu(mMidLayout, mainRelativeLayout);
        }

        /// <summary>
        /// With no results it shows the not-found alert without awaiting it and leaves every list
        /// empty, so the tab strip is hidden and the grid has no items.
        /// </summary>
        private void PopulateSearch()
        {
            if(ProductModel.mSearchProductList.Count == 0)
            {
                AlertClass alert = AlertModel.GetAlert(AlertType.Search_NotFound_Alert);
                DisplayAlert(alert.Title, alert.Message, alert.OkText);
                return;
            }
            else
            {
                PopulateProducts();
            }
        }

        /// <summary>
        /// Example: results A (category X), B (Y), C (X) give X:[A, C] and Y:[B], so mProductList
        /// is [A, C, B] and mCategoryIndexList is [0, 2].
        /// </summary>
        private void PopulateProducts()
        {
            UserClassFunctions.GetActiveBranchFromUser();

            foreach (var product in ProductModel.mSearchProductList)
            {
                // Products are skipped when their category is unknown to CategoryModel or they are
                // not in store.
                if (CategoryModel.CategoryDictionary.ContainsKey(product.ParentCategory) && product.IsInStore)
                {
                    if(!mProductDictionary.ContainsKey(product.ParentCategory))
                    {
                        mProductDictionary.Add(product.ParentCategory, new List<Product>());
                    }

                    mProductDictionary[product.ParentCategory].Add(product);
                }
            }

            foreach (var kvp in mProductDictionary)
            {
                if(kvp.Value.Count > 0)
                {
                    // The start index is recorded before the group's products are appended.
                    mCategoryIndexList.Add(mProductList.Count);
                    foreach (Product product in kvp.Value)
                    {
                        mProductList.Add(product);
                    }
                }
            }
        }
    }
}
