/*
 * Shows every promotion in MyDevice.PromotionList as a grid below a header and a caption label;
 * selecting one stores it as MyDevice.SelectedPromotion and asks the root page to load the detail
 * page. The constructor builds the whole layout: mMidLayout holds the header, label and grid, and
 * the shared cart is parked just past the right edge of _mainRelativeLayout. When the page
 * disappears, Dispose detaches the handlers, unregisters pan events, disposes the static cell
 * queue and clears the grid and content.
 */
using fenravio.Common.CustomRenderers;
using fenravio.Common.ViewCells;
using fenravio.Common.Utilities;
using MR.Gestures;
using Raspberry.Common.Views;
using Xamarin.Forms;
using XLabs2.Forms.Controls;
using TwinTechs.Controls;
using XLabs2;
using RelativeLayout = MR.Gestures.RelativeLayout;

namespace fenravio.MainViews
{
    public class PromotionsPage : IPage
    {
        RelativeLayout _mainRelativeLayout;
        CustomizableLabel _promotionLabel;
        GridView2 _promotionsGrid;

        public PromotionsPage()
        {
            // Device.OnPlatform takes iOS, Android and Windows Phone values in that order, so only
            // iOS gets a 20-unit top inset.
            this.Padding = new Thickness(0, Device.OnPlatform<int>(20, 0, 0), 0, 0);

            mMainLayout = _mainRelativeLayout;

            // Points the base cart field at the one cart layout shared with other pages.
            mCartLayout = MyDevice.mCartLayout;

            InitializeLayout();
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

            _mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            Header = new Header(MyDevice.CategoryHeaderColor, false, true, true, "", "", default(Color), MyDevice.FontTypes.MyriadProRegular, 24d, TextAlignment.Center, Color.FromRgb(110, 110, 110), 87);

            Header.CartButtonClicked += CartButtonTapped;

            _promotionLabel = new CustomizableLabel
            {
                TextColor = Color.White,
                FontSize = MyDevice.GetScaledSize(26),
                HorizontalTextAlignment = TextAlignment.Start,
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(45),
                VerticalTextAlignment = TextAlignment.Center,
                FontType = MyDevice.FontTypes.MyriadProRegular,
                Text = "    Check out all our promotions...",
                BackgroundColor = MyDevice.CategoryHeaderColor
            };

            // The y constraint follows the header's bottom edge, so the label stays directly under
            // the header whatever height the header ends up with.
            mMidLayout.Children.Add(_promotionLabel, Constraint.Constant(0), Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom));

            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));

            InitializeCartLayout();

            InitializeBottomLayout();

            MyDevice.currentPage = this;

            // Paired with UnregisterPanEvents in Dispose on the same layout instance.
            MyDevice.rootPage.RegisterPanEvents(_mainRelativeLayout);

            Content = _mainRelativeLayout;
        }

        void OnScroll(object sender, ControlScrollEventArgs e)
        {
        }

        void InitializeBottomLayout()
        {
            _promotionsGrid = new GridView2()
            {
                ItemTemplate = new DataTemplate(typeof(PromotionCell)),
                WidthRequest = MyDevice.GetScaledSize(615),
                RowSpacing = MyDevice.GetScaledSize(12),
                ItemWidth = MyDevice.GetScaledSize(610),
                ItemHeight = MyDevice.GetScaledSize(380),
                ItemsSource = MyDevice.PromotionList,
                HorizontalOptions = LayoutOptions.Center,
                ContentPaddingLeft = 0,
                ContentPaddingRight = 0,
                Padding = 0
            };

            _promotionsGrid.OnScroll += OnScroll;
            _promotionsGrid.ItemSelected += PromotionsGridOnItemSelected;

            // The grid is 615 scaled units wide at x 15, with 610-unit items. Its y is the header
            // bottom plus 60 scaled units, and its height is the screen height less 87, the
            // label's 45 and 15, all scaled. At scale 1 on a 1000-unit screen that is 1000 − 87 −
            // 45 − 15 = 853.
            mMidLayout.Children.Add(_promotionsGrid, Constraint.Constant(MyDevice.GetScaledSize(15)),
                Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(60)), Constraint.Constant(_promotionsGrid.WidthRequest),
                Constraint.Constant(MyDevice.ScreenHeight - MyDevice.GetScaledSize(87) - _promotionLabel.HeightRequest - MyDevice.GetScaledSize(15)));
        }

        void PromotionsGridOnItemSelected(object sender, GridEventArgs<object> gridEventArgs)
        {
            // This must be set before the detail page is loaded, because that page's constructor
            // binds to it and reads its ProductList.
            MyDevice.SelectedPromotion = (Common.Objects.Promotion)gridEventArgs.Value;
            MyDevice.rootPage.LoadPromotionDetailPage();
        }

        void InitializeCartLayout()
        {
            // x equals the screen width, so the cart starts just past the right edge until the
            // header's cart button toggles it.
            _mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
        }

        void CartButtonTapped()
        {
            MyDevice.mCartLayout.ActivateOrDeactivateCart(mMidLayout, _mainRelativeLayout);
        }

        protected override void OnDisappearing()
        {
            // Dispose clears Content, so this instance shows nothing after it has disappeared
            // once.
            Dispose();
            base.OnDisappearing();
        }

        void Dispose()
        {
            Header.CartButtonClicked -= CartButtonTapped;

            Header.Dispose();

            _promotionsGrid.OnScroll -= OnScroll;

            MyDevice.rootPage.UnregisterPanEvents(_mainRelativeLayout);

            _promotionsGrid.ItemSelected -= PromotionsGridOnItemSelected;

            // The queue is static on PromotionCell, so every cell the grid created is disposed
            // here and the queue emptied.
            foreach (var cell in PromotionCell.PromotionPageCellQueue)
            {
                cell.Dispose();
            }
            PromotionCell.PromotionPageCellQueue.Clear();

            // Detaching the source, template and binding context stops the grid from holding on to
            // the promotion list and cells.
            _promotionsGrid.ItemsSource = null;
            _promotionsGrid.ItemTemplate = null;
            _promotionsGrid.BindingContext = null;

            Content = null;
        }
    }
}
