/*
 * Builds the favourites grid once, in the constructor. Each id in FavoriteModel.FavoriteDictionary
 * is looked up in ProductModel.ProductDictionary and kept only if its parent category is known and
 * it is in store. The products that pass are bound, sorted by name, to a GridView2. The page also
 * places the shared menu and cart panels and registers pan gestures. OnDisappearing unhooks the
 * header and the pans and clears the grid's source and template.
 */
using System.Collections.Generic;
using System.Linq;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Raspberry.Common.Views;
using Xamarin.Forms;
using XLabs2.Forms.Controls;
using RelativeLayout = MR.Gestures.RelativeLayout;

namespace fenravio.MainViews
{
    /// <summary>
    /// The favourite products (FavoriteModel.FavoriteDictionary) that are known, have a known
    /// parent category and are in store, in a two-column grid of ProductCellNew.
    /// </summary>
    public class FavoritesPage : IPage
    {
        private RelativeLayout _mainRelativeLayout;
        private GridView2 _favoritesGrid;

        public FavoritesPage()
        {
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
                BackgroundColor = Color.FromRgb(245, 245, 245)
            };
            mMainLayout = _mainRelativeLayout;

            mMidLayout = new RelativeLayout
            {
                Padding = 0
            };
            _mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            Header = new Header(MyDevice.CategoryHeaderColor, true, false, true, "FAVOURITES");
            Header.CartButtonClicked += CartButtonTapped;
            Header.MenuButtonClicked += MenuButtonTapped;
            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));

            UserClassFunctions.GetActiveBranchFromUser();
            var favorites = new List<Product>();
            // A null FavoriteDictionary is treated as empty, so the page then shows only the empty
            // message.
            foreach (var productId in FavoriteModel.FavoriteDictionary ?? new HashSet<string>())
            {
                // Ids with no loaded product are skipped here rather than letting the indexer on
                // the next line throw.
                if (!ProductModel.ProductDictionary.ContainsKey(productId))
                    continue;
                var product = ProductModel.ProductDictionary[productId];
                // For example, a favourite whose parent category is not in CategoryDictionary, or
                // which is out of store, is left out of the grid.
                if (CategoryModel.CategoryDictionary.ContainsKey(product.ParentCategory) && product.IsInStore)
                    favorites.Add(product);
            }

            // The message sits directly under the header. The grid is still added below, bound to
            // an empty list.
            if (favorites.Count == 0)
            {
                mMidLayout.Children.Add(new CustomizableLabel
                {
                    Text = "You have no favourite products yet.",
                    WidthRequest = MyDevice.ScreenWidth,
                    HeightRequest = MyDevice.GetScaledSize(60),
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                }, Constraint.Constant(0), Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom));
            }

            // Two 306-unit columns plus the 8-unit column gap take 620 of the 632 requested units,
            // and the grid is centred horizontally.
            _favoritesGrid = new GridView2
            {
                ItemTemplate = new DataTemplate(typeof(ProductCellNew)),
                WidthRequest = MyDevice.GetScaledSize(632),
                RowSpacing = MyDevice.GetScaledSize(10),
                ItemWidth = MyDevice.GetScaledSize(306),
                ItemHeight = MyDevice.GetScaledSize(367),
                SelectionEnabled = false,
                IsScrollEnabled = true,
                MaxItemsPerRow = 2,
                HorizontalOptions = LayoutOptions.Center,
                ContentPaddingLeft = 0,
                ContentPaddingRight = 0,
                Padding = 0,
                ColumnSpacing = MyDevice.GetScaledSize(8),
                ItemsSource = favorites.OrderBy(x => x.Name).ToList()
            };
            // The grid's top is 10 scaled units below the header and its height is the screen
            // height less 97 scaled units, so it scrolls within that area.
            mMidLayout.Children.Add(_favoritesGrid, Constraint.Constant(0),
                Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(10)),
                Constraint.Constant(MyDevice.ScreenWidth),
                Constraint.Constant(MyDevice.ScreenHeight - MyDevice.GetScaledSize(97)));

            // As on the other pages, the cart waits past the right edge and the menu one scaled
            // menu width past the left edge until opened.
            _mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
            _mainRelativeLayout.Children.Add(MyDevice.mMenuLayout, Constraint.Constant(MyDevice.GetScaledSize(MyDevice.mMenuLayout.mMenuWidth) * -1), Constraint.Constant(0));

            // Horizontal swipes on this layout open or close the panels until OnDisappearing
            // unregisters it.
            MyDevice.rootPage.RegisterPanEvents(_mainRelativeLayout);

            MyDevice.currentPage = this;

            Content = _mainRelativeLayout;
        }

        private void MenuButtonTapped()
        {
            MyDevice.mMenuLayout.ActivateOrDeactivateMenu(mMidLayout, mMainLayout);
        }

        private void CartButtonTapped()
        {
            MyDevice.mCartLayout.ActivateOrDeactivateCart(mMidLayout, _mainRelativeLayout);
        }

        /// <summary>
        /// RootPage builds a new FavoritesPage on return, so the grid is emptied here and its
        /// source list and cell template are dropped after the header handlers are removed.
        /// </summary>
        protected override void OnDisappearing()
        {
            Header.CartButtonClicked -= CartButtonTapped;
            Header.MenuButtonClicked -= MenuButtonTapped;
            Header.Dispose();
            MyDevice.rootPage.UnregisterPanEvents(_mainRelativeLayout);
            _favoritesGrid.ItemsSource = null;
            _favoritesGrid.ItemTemplate = null;
            base.OnDisappearing();
        }
    }
}
