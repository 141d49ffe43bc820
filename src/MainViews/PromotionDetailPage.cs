/*
 * Shows the products of the currently selected promotion that are both in store and in stock, as a
 * list under a header, and opens a popup for a product. The constructor builds everything at once:
 * mMidLayout, holding the header and the list, sits at the origin of _mainRelativeLayout, and the
 * shared menu and cart layouts are parked just off the left and right edges. The header's cart
 * button toggles the shared cart. When the page disappears it unhooks its handlers, unregisters
 * pan events, disposes the static queue of product cells and drops its content.
 */
using System.Linq;
using fenravio.Common;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.PopupViews;
using fenravio.Common.Utilities;
using fenravio.Common.ViewCells;
using MR.Gestures;
using Raspberry.Common.Views;
using Xamarin.Forms;
using RelativeLayout = MR.Gestures.RelativeLayout;

namespace fenravio.MainViews
{
    public class PromotionDetailPage : IPage
    {
        RelativeLayout _mainRelativeLayout;
        CustomizableListView _customizableListView;
        PromotionListViewHeaderLayout _promotionListViewHeaderLayout;
        PromotionProductAddPopupView _promotionProductAddPopupView;

        public PromotionDetailPage()
        {
            // Device.OnPlatform takes iOS, Android and Windows Phone values in that order, so only
            // iOS gets a 20-unit top inset.
            this.Padding = new Thickness(0, Device.OnPlatform<int>(20, 0, 0), 0, 0);

            // MyDevice.SelectedPromotion must already be set, as PromotionsPage does on selection,
            // because InitializeLayout also reads its ProductList.
            BindingContext = MyDevice.SelectedPromotion;

            InitializeLayout();
        }

        void CartButtonTapped()
        {
            MyDevice.mCartLayout.ActivateOrDeactivateCart(mMidLayout, _mainRelativeLayout);
        }

        void InitializeLayout()
        {
            mMainLayout = new RelativeLayout();

            mMidLayout = new RelativeLayout
            {
                Padding = 0
            };

            _mainRelativeLayout = new RelativeLayout
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight,
                BackgroundColor = Color.FromRgb(248, 247, 245)
            };

            // Added first so that the menu, the cart and any popups added later to the same layout
            // are drawn above it.
            _mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            Header = new Header(MyDevice.ProductHeaderColor, false, true, true, "", "", default(Color), MyDevice.FontTypes.MyriadProRegular, 24d, TextAlignment.Center, default(Color), 87);

            Header.CartButtonClicked += CartButtonTapped;

            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));

            InitializeMenuLayout();

            InitializeCartLayout();

            InitializeListLayout();

            // Paired with UnregisterPanEvents in Dispose; both use the same layout instance.
            MyDevice.rootPage.RegisterPanEvents(_mainRelativeLayout);

            MyDevice.currentPage = this;

            Content = _mainRelativeLayout;

        }

        void InitializeListLayout()
        {
            // The Where is lazy, so the flags are checked whenever the list enumerates it; a
            // product that is missing either flag is hidden. The height fills the screen below the
            // header, less 3 scaled units.
            _customizableListView = new CustomizableListView
            {
                ItemTemplate = new DataTemplate(typeof(PromotionDetailProductCell)),
                RowHeight = (int)MyDevice.GetScaledSize(175),
                ItemsSource = MyDevice.SelectedPromotion.ProductList.Where(x => x.IsInStore && x.IsInStock),
                HasUnevenRows = true,
                SeparatorColor = Color.Transparent,
                WidthRequest = MyDevice.ScreenWidth,
                IsSelectionEnabled = false,
                HeightRequest = MyDevice.ScreenHeight - Header.HeightRequest - MyDevice.GetScaledSize(3),
                Margin = new Thickness(0, 0, 0, 0)
            };

            _promotionListViewHeaderLayout = new PromotionListViewHeaderLayout(_customizableListView);
            _customizableListView.Header = _promotionListViewHeaderLayout;
            _customizableListView.ItemSelected += CustomizableListViewOnItemSelected;
            // The y constraint equals the header height, so the list starts right where the header
            // ends.
            mMidLayout.Children.Add(_customizableListView, Constraint.Constant(0), Constraint.Constant(Header.HeightRequest));
        }

        /// <summary>
        /// Picks the popup by cart count: a product with ProductNumberInCart 0 gets the add view,
        /// kept in a field; a count of 2, for example, gets PromotionProductPopupView instead. In
        /// both cases the popup is added at the origin of the outer layout, above everything else.
        /// </summary>
        public void OpenPopupForSelectedProduct(Product product)
        {

            if (product.ProductNumberInCart == 0)
            {
                var customPopup = new CustomPopup(_mainRelativeLayout, false, true);
                _promotionProductAddPopupView = new PromotionProductAddPopupView { BindingContext = product };
                _mainRelativeLayout.Children.Add(customPopup, Constraint.Constant(0), Constraint.Constant(0));
                customPopup.PopulateContent(_promotionProductAddPopupView, _promotionProductAddPopupView.WidthRequest, _promotionProductAddPopupView.HeightRequest, 0, 0);
            }
            else
            {
                var customPopup = new CustomPopup(_mainRelativeLayout, false, true);
                var promotionProductPopupView = new PromotionProductPopupView { BindingContext = product };
                _mainRelativeLayout.Children.Add(customPopup, Constraint.Constant(0), Constraint.Constant(0));
                customPopup.PopulateContent(promotionProductPopupView, promotionProductPopupView.WidthRequest, promotionProductPopupView.HeightRequest, 0, 0);
            }
        }

        void CustomizableListViewOnItemSelected(object sender, SelectedItemChangedEventArgs selectedItemChangedEventArgs)
        {
            // Clears the selection straight after each tap so no row stays highlighted.
            _customizableListView.SelectedItem = null;
        }

        void InitializeCartLayout()
        {
            // x equals the screen width, so the cart starts just past the right edge until it is
            // toggled.
            _mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
        }

        void InitializeMenuLayout()
        {
            // x is the negated scaled menu width, so the menu sits just past the left edge; a
            // scaled width of 500 puts it at −500.
            _mainRelativeLayout.Children.Add(MyDevice.mMenuLayout, Constraint.Constant(MyDevice.GetScaledSize(MyDevice.mMenuLayout.mMenuWidth) * -1), Constraint.Constant(0));
        }

        protected override void OnDisappearing()
        {
            // Dispose sets Content to null, so after leaving, the page must be constructed again
            // to show anything.
            Dispose();
            base.OnDisappearing();
        }

        void Dispose()
        {
            Header.CartButtonClicked -= CartButtonTapped;

            Header.Dispose();

            MyDevice.rootPage.UnregisterPanEvents(_mainRelativeLayout);

            _promotionListViewHeaderLayout?.Dispose();

            _customizableListView.ItemSelected -= CustomizableListViewOnItemSelected;

            // The queue is static and shared by every PromotionDetailProductCell, so clearing it
            // here releases the cells of this list.
            foreach (var itemView in PromotionDetailProductCell.PromotionDetailProductCellQueue)
            {
                itemView.Dispose();
            }
            PromotionDetailProductCell.PromotionDetailProductCellQueue.Clear();

            BindingContext = null;

            Content = null;
        }
    }
}
