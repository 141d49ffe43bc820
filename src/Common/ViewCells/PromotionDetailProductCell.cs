/*
 * Renders one product of a promotion list as a rounded, bordered card. The card holds the product
 * name, its quantity text, a price pair, the product image and a cart icon with the in-cart count.
 * InitializeCell builds and positions every view once and registers the cell in a shared static
 * queue. SetupCell then fills those views from the Product bound as BindingContext, and can run
 * again on the same views when the cell is recycled. A tap on the card hands the bound product to
 * the current PromotionDetailPage, and Dispose detaches that tap handler and drops the view tree.
 */
using System;
using System.Collections.Generic;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using FFImageLoading.Forms;
using fenravio.Models.Remote;
using fenravio.MainViews;
using Xamarin.Forms;
using TwinTechs.Controls;

namespace fenravio.Common.ViewCells
{
    /// <summary>
    /// Keeps all members from being stripped by the Xamarin linker, since cells are created and
    /// called by the list machinery rather than referenced directly.
    /// </summary>
    [Xamarin.Forms.Internals.Preserve(AllMembers = true)]
    public class PromotionDetailProductCell : FastCell
    {
        /// <summary>
        /// Collects every cell that has run InitializeCell, each at most once. The field is static,
        /// so it spans all lists, and it must already be created before the first cell initializes.
        /// </summary>
        public static Queue<PromotionDetailProductCell> PromotionDetailProductCellQueue;

        private AbsoluteLayout _mainAbsoluteLayout;

        private BorderAbsoluteLayout _borderAbsoluteLayout;
        private CustomizableLabel _productNameLabel;
        private CustomizableLabel _productQuantityLabel;
        private CustomizableLabel _discountedPriceLabel;
        private CustomizableLabel _originalPriceLabel;
        private Label _productCountLabel;

        private Image _cartImage;
        private CachedImage _productImage;

        private TapGestureRecognizer _tapCellRecognizer;
        /// <summary>
        /// Reads BindingContext as a Product on each access, so it always reflects the item
        /// currently bound. Anything bound that is neither null nor a Product makes the cast throw.
        /// </summary>
        private Product _product => (Product)BindingContext;

        protected override void InitializeCell()
        {
            // Contains scans the queue linearly and keeps a cell from being registered twice if
            // InitializeCell runs again on it.
            if (!PromotionDetailProductCellQueue.Contains(this))
                PromotionDetailProductCellQueue.Enqueue(this);

            _tapCellRecognizer = new TapGestureRecognizer();

            _mainAbsoluteLayout = new AbsoluteLayout()
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(175),
                BackgroundColor = Color.FromRgb(250, 247, 247)
            };

            _borderAbsoluteLayout = new BorderAbsoluteLayout()
            {
                WidthRequest = MyDevice.GetScaledSize(614),
                HeightRequest = MyDevice.GetScaledSize(165),
                BackgroundColor = Color.FromRgb(250, 247, 247),
                Stroke = Color.FromRgb(172, 165, 165),
                CornerRadius = MyDevice.GetScaledSize(20),
                StrokeThickness = 1,
                HorizontalOptions = LayoutOptions.Center
            };

            // The recognizer sits on the bordered card, not the outer row, so only taps inside the
            // card open the popup. Taps in the 13-unit left margin or the strip under the card do
            // nothing.
            _borderAbsoluteLayout.GestureRecognizers.Add(_tapCellRecognizer);
            _tapCellRecognizer.Tapped += TapCellRecognizerOnTapped;

            _productNameLabel = new CustomizableLabel()
            {
                WidthRequest = MyDevice.GetScaledSize(420),
                HeightRequest = MyDevice.GetScaledSize(28),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(24),
                TextColor = Color.FromRgb(81, 82, 83),
                FontType = MyDevice.FontTypes.MyriadProBold,
                Text = "Red Tomatoes"
            };

            _productQuantityLabel = new CustomizableLabel()
            {
                WidthRequest = MyDevice.GetScaledSize(420),
                HeightRequest = MyDevice.GetScaledSize(50),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(20),
                TextColor = Color.FromRgb(81, 82, 83),
                FontType = MyDevice.FontTypes.MyriadProRegular,
                Text = "Delicious red tomatoes from Africa! Boost your immune system with these family favorites."
            };

            // LineSpacingMultiplier is applied later through the root page's DoAfterTime instead
            // of in the initializer. The callback captures this label, so it still targets the
            // right instance whenever it runs.
            MyDevice.rootPage.DoAfterTime(10, () =>
            {
                _productQuantityLabel.LineSpacingMultiplier = 1.2f;
            });

            _discountedPriceLabel = new CustomizableLabel()
            {
                WidthRequest = MyDevice.GetScaledSize(180),
                HeightRequest = MyDevice.GetScaledSize(24),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(20),
                TextColor = MyDevice.PromotionDetailPageProductCellDiscountedPriceTextColor,
                FontType = MyDevice.FontTypes.MyriadProBold,
                Text = "AED 7.99"
            };

            _originalPriceLabel = new CustomizableLabel()
            {
                WidthRequest = MyDevice.GetScaledSize(180),
                HeightRequest = MyDevice.GetScaledSize(24),
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(20),
                TextColor = MyDevice.PromotionDetailPageProductCellOriginalPriceTextColor,
                FontType = MyDevice.FontTypes.MyriadProBold,
                Text = "AED 7.99",
                StrikeThroughTextEnabled = true
            };

            // FFImageLoading keeps images loaded into this view cached for 30 days.
            _productImage = new CachedImage()
            {
                WidthRequest = MyDevice.GetScaledSize(131),
                HeightRequest = MyDevice.GetScaledSize(131),
                CacheDuration = TimeSpan.FromDays(30)
            };

            _cartImage = new Image()
            {
                WidthRequest = MyDevice.GetScaledSize(71),
                HeightRequest = MyDevice.GetScaledSize(57),
                Source = "ProductsPage_BasketIcon.png"
            };

            _productCountLabel = new Label()
            {
                TextColor = Color.White,
                FontSize = MyDevice.FontSizeMicro,
                WidthRequest = MyDevice.GetScaledSize(37),
                HeightRequest = MyDevice.GetScaledSize(27),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            // The cart icon sits 18 units above the card's bottom edge, so with design values its
            // top is at 165 - 57 - 18 = 90. Its X is the card-width-minus-image gap halved, less
            // 20: (614 - 131) / 2 - 20 = 221.5.
            var cartImageYPosition = _borderAbsoluteLayout.HeightRequest - _cartImage.HeightRequest - MyDevice.GetScaledSize(18);
            var cartImageXPosition = (_borderAbsoluteLayout.WidthRequest - _productImage.WidthRequest) / 2 - MyDevice.GetScaledSize(20);

            _borderAbsoluteLayout.Children.Add(_productNameLabel, new Point(MyDevice.GetScaledSize(29), MyDevice.GetScaledSize(28)));
            _borderAbsoluteLayout.Children.Add(_productQuantityLabel, new Point(MyDevice.GetScaledSize(29), MyDevice.GetScaledSize(60)));
            // Both price labels share the cart icon's bottom margin, placing their tops at 165 -
            // 24 - 18 = 123. The discounted price starts at X 29 and the struck original price at
            // X 247.
            _borderAbsoluteLayout.Children.Add(_discountedPriceLabel, new Point(MyDevice.GetScaledSize(29), _borderAbsoluteLayout.HeightRequest - _discountedPriceLabel.HeightRequest - MyDevice.GetScaledSize(18)));
            _borderAbsoluteLayout.Children.Add(_originalPriceLabel, new Point(MyDevice.GetScaledSize(247), _borderAbsoluteLayout.HeightRequest - _originalPriceLabel.HeightRequest - MyDevice.GetScaledSize(18)));
            // The image is pinned 16 units in from the card's top-right corner, at X = 614 - 131 -
            // 16 = 467.
            _borderAbsoluteLayout.Children.Add(_productImage, new Point(_borderAbsoluteLayout.WidthRequest - _productImage.WidthRequest - MyDevice.GetScaledSize(16), MyDevice.GetScaledSize(16)));
            _borderAbsoluteLayout.Children.Add(_cartImage, new Point(cartImageXPosition, cartImageYPosition));
            // The badge is offset by the icon size minus its own 37x27 size, so it starts 71 - 37
            // = 34 right and 57 - 27 = 30 down from the icon's origin. Its bottom-right corner
            // therefore coincides with the icon's.
            _borderAbsoluteLayout.Children.Add(_productCountLabel, new Point(cartImageXPosition + _cartImage.WidthRequest - MyDevice.GetScaledSize(37), cartImageYPosition + _cartImage.HeightRequest - MyDevice.GetScaledSize(27)));

            // The card starts 13 units in at the top of the 175-tall row, leaving 175 - 165 = 10
            // units of row background below it.
            _mainAbsoluteLayout.Children.Add(_borderAbsoluteLayout, new Point(MyDevice.GetScaledSize(13), 0));
            View = _mainAbsoluteLayout;
        }

        /// <summary>
        /// Looks up MyDevice.currentPage at tap time; if that page is not a PromotionDetailPage,
        /// the null-conditional call makes the tap do nothing. The product passed is whatever is
        /// bound at that moment, so a recycled cell opens the popup for its new product.
        /// </summary>
        private void TapCellRecognizerOnTapped(object sender, EventArgs eventArgs)
        {
            (MyDevice.currentPage as PromotionDetailPage)?.OpenPopupForSelectedProduct(_product);
        }

        /// <summary>
        /// A null BindingContext returns early, leaving on these reused views whatever texts and
        /// image the previous product set.
        /// </summary>
        protected override async void SetupCell(bool isRecycled)
        {
            if (_product == null)
                return;

            _productNameLabel.Text = _product.Name;
            _productQuantityLabel.Text = _product.Quantity;

            // With IsInPromotion, Price 10 and DiscountedPrice 7.5, the labels read "AED 7.50" and
            // "AED 10.00". Without a promotion the main label shows "AED 10.00" and the struck
            // label is emptied. The "0.00" format always prints two decimals, so 7.999 becomes
            // 8.00.
            _discountedPriceLabel.Text = _product.IsInPromotion ? $"AED {_product.DiscountedPrice:0.00}" : $"AED {_product.Price:0.00}";
            _originalPriceLabel.Text = _product.IsInPromotion ? $"AED {_product.Price:0.00}" : "";

            // This label is bound rather than assigned. The path resolves against the binding
            // context the label inherits from the cell, so the badge follows the product's
            // ProductNumberInCart instead of holding a one-time copy. Setting the binding on each
            // setup replaces the previous one on TextProperty.
            _productCountLabel.SetBinding(Label.TextProperty, "ProductNumberInCart", converter: null);

            // The struck-through price hides for an equal-price product and shows again when a
            // recycled cell gets a discounted one.
            _originalPriceLabel.IsVisible = _product.DiscountedPrice != _product.Price;

            // The same CachedImage is reused for every product. Its new source is handed to
            // ImageModel.SetImageSource together with the product's image name and both paths.
            ImageModel.SetImageSource(_productImage, _product.ImageName, _product.ProductImagePath, _product.ProductImageEnviromentPath);
        }

        /// <summary>
        /// The handler is detached and the recognizer removed while _tapCellRecognizer and
        /// _borderAbsoluteLayout are still set, because both are nulled afterwards. Clearing the
        /// image source and View releases the card's content.
        /// </summary>
        public void Dispose()
        {
            _productImage.Source = null;

            _tapCellRecognizer.Tapped -= TapCellRecognizerOnTapped;
            _borderAbsoluteLayout.GestureRecognizers.Remove(_tapCellRecognizer);
            _tapCellRecognizer = null;

            _borderAbsoluteLayout = null;
            View = null;
        }
    }
}
