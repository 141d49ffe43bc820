/*
 * Builds the whole page once, in the constructor. It filters ProductModel.ProductDictionary down
 * to the in-store products of the category and makes one button for each RealCategoryID group.
 * Each button's product list is kept in a dictionary, so a click only rebinds the single
 * SubCategoryView. The header, the shared menu and cart panels and the pan gestures are wired up
 * during the build. OnDisappearing takes them down again, disposes every registered
 * SubCategoryView and empties the static list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using Raspberry.Common.Views;
using Xamarin.Forms;
using RelativeLayout = MR.Gestures.RelativeLayout;

namespace fenravio.MainViews
{
    /// <summary>
    /// Products of one main category, grouped by sub-category (the products' RealCategoryID): a
    /// row of sub-category buttons under the header and a SubCategoryView grid of the chosen
    /// sub-category's products in store.
    /// </summary>
    public class BrowseProductsPage : IPage
    {
        /// <summary>
        /// Every SubCategoryView registers itself here when it is created.
        /// </summary>
        public static List<SubCategoryView> SubCategoryViews;

        private readonly Category _category;
        private RelativeLayout _mainRelativeLayout;
        private SubCategoryView _subCategoryView;
        private readonly List<Button> _subCategoryButtons = new List<Button>();
        /// <summary>
        /// Buttons are the keys, so two groups that fall back to the same display name still keep
        /// separate product lists.
        /// </summary>
        private readonly Dictionary<Button, List<Product>> _productsOfButton = new Dictionary<Button, List<Product>>();
        private CustomizableLabel _emptyLabel;

        public BrowseProductsPage(Category category)
        {
            _category = category;

            // The base page fields point at the menu and cart layouts that MyDevice shares between
            // pages.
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
            // mMainLayout and mMidLayout are the layouts passed to the menu and cart toggles
            // below, and RootPage's pan handler reaches them through MyDevice.currentPage.
            mMainLayout = _mainRelativeLayout;

            mMidLayout = new RelativeLayout
            {
                Padding = 0
            };
            _mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            Header = new Header(MyDevice.ProductHeaderColor, true, true, true, _category.Name);
            Header.CartButtonClicked += CartButtonTapped;
            Header.MenuButtonClicked += MenuButtonTapped;
            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));

            var subCategoryLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(MyDevice.GetScaledSize(10), 0)
            };

            // Sub-categories in the order their first product appears, products sorted by name.
            var products = ProductModel.ProductDictionary.Values
                .Where(x => x.ParentCategory == _category.CategoryID && x.IsInStore)
                .OrderBy(x => x.Name)
                .ToList();
            // Grouping after the name sort orders the buttons by each group's first product. For
            // example, Apple (sub B), Bread (sub A) and Cheese (sub B) give button B first,
            // holding Apple and Cheese, and then button A.
            foreach (var group in products.GroupBy(x => x.RealCategoryID))
            {
                // A null or unknown RealCategoryID falls back to the main category's name. The
                // null check also keeps ContainsKey from being called with null.
                var name = group.Key != null && CategoryModel.CategoryDictionary.ContainsKey(group.Key)
                    ? CategoryModel.CategoryDictionary[group.Key].Name
                    : _category.Name;
                var button = new Button
                {
                    Text = name,
                    BackgroundColor = Color.Transparent,
                    TextColor = Color.FromRgb(110, 110, 110)
                };
                button.Clicked += SubCategoryButtonClicked;
                _subCategoryButtons.Add(button);
                _productsOfButton.Add(button, group.ToList());
                subCategoryLayout.Children.Add(button);
            }

            var subCategoryScrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(64),
                BackgroundColor = Color.White,
                Content = subCategoryLayout
            };
            // The button row is 64 scaled units high and follows the header's bottom edge,
            // whatever height the header is laid out with.
            mMidLayout.Children.Add(subCategoryScrollView, Constraint.Constant(0),
                Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom));

            _subCategoryView = new SubCategoryView();
            // Starting the grid 74 units below the header leaves a 10-unit gap under the 64-unit
            // button row.
            mMidLayout.Children.Add(_subCategoryView, Constraint.Constant(0),
                Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(74)));

            // The first button is selected at once so the grid is never left unbound. With no
            // in-store products there are no buttons, and the empty message is shown instead.
            if (_subCategoryButtons.Count > 0)
            {
                SelectSubCategory(_subCategoryButtons[0]);
            }
            else
            {
                _emptyLabel = new CustomizableLabel
                {
                    Text = "There are no products in this category right now.",
                    WidthRequest = MyDevice.ScreenWidth,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                mMidLayout.Children.Add(_emptyLabel, Constraint.Constant(0),
                    Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(100)));
            }

            // The cart starts just past the right screen edge and the menu one scaled menu width
            // past the left edge, so both stay off screen until opened.
            _mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
            _mainRelativeLayout.Children.Add(MyDevice.mMenuLayout, Constraint.Constant(MyDevice.GetScaledSize(MyDevice.mMenuLayout.mMenuWidth) * -1), Constraint.Constant(0));

            // Lets horizontal swipes on this layout open or close the side panels; the same layout
            // is unregistered in Dispose.
            MyDevice.rootPage.RegisterPanEvents(_mainRelativeLayout);

            MyDevice.currentPage = this;

            Content = _mainRelativeLayout;
        }

        private void SubCategoryButtonClicked(object sender, EventArgs e)
        {
            SelectSubCategory((Button)sender);
        }

        private void SelectSubCategory(Button selectedButton)
        {
            foreach (var button in _subCategoryButtons)
            {
                // Only the selected button takes the header colour and bold text; every other
                // button returns to grey and normal weight.
                button.TextColor = button == selectedButton ? MyDevice.ProductHeaderColor : Color.FromRgb(110, 110, 110);
                button.FontAttributes = button == selectedButton ? FontAttributes.Bold : FontAttributes.None;
            }
            // Swaps the grid's products by rebinding the one existing view rather than building a
            // new one.
            _subCategoryView.BindingContext = _productsOfButton[selectedButton];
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
        /// RootPage builds a new page when going back, so tearing this instance down here is never
        /// undone.
        /// </summary>
        protected override void OnDisappearing()
        {
            Dispose();
            base.OnDisappearing();
        }

        private void Dispose()
        {
            // The handlers are removed before the header is disposed, so its events no longer
            // point back at this page.
            Header.CartButtonClicked -= CartButtonTapped;
            Header.MenuButtonClicked -= MenuButtonTapped;
            Header.Dispose();

            MyDevice.rootPage.UnregisterPanEvents(_mainRelativeLayout);

            foreach (var button in _subCategoryButtons)
            {
                button.Clicked -= SubCategoryButtonClicked;
            }

            // The list is static and filled by every SubCategoryView. Clearing it after disposing
            // means a later page will not dispose these views a second time, and the null check
            // covers the case where no view has registered.
            if (SubCategoryViews != null)
            {
                foreach (var subCategoryView in SubCategoryViews)
                {
                    subCategoryView.Dispose();
                }
                SubCategoryViews.Clear();
            }
        }
    }
}
