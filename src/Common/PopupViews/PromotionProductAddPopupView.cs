/*
 * Builds a fixed-size white popup card showing a promoted product's image, the selected
 * promotion's title, the product name and its discounted price, with an ADD button. The
 * constructor creates and absolutely positions every child once, and setting BindingContext to a
 * Product fills the labels and looks up the product's promotion effect. Pressing ADD puts items
 * into the shared cart and refreshes the cart labels. It then opens a PromotionProductPopupView
 * for the same product in a new CustomPopup and destroys the popup hosting this view. The view
 * must sit directly inside a CustomPopup whose ParentLayout is a RelativeLayout.
 */
using System;
using fenravio.Common.Objects;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace fenravio.Common.PopupViews
{
    public class PromotionProductAddPopupView : BorderAbsoluteLayout, IDisposable
    {
        private CachedImage _productImage;
        private Button _addButton;
        private CustomizableLabel _promotionTitleLabel;
        private CustomizableLabel _productNameLabel;
        private CustomizableLabel _productPriceLabel;
        
        /// <summary>
        /// A null context gives null, and a context that is not a Product throws
        /// InvalidCastException when this is read.
        /// </summary>
        private Product _product => (Product) BindingContext;
        
        /// <summary>
        /// Refreshed on every non-null binding change; the click handler checks it for null before
        /// reading the promotion type.
        /// </summary>
        private PromotionEffect _promotionEffect;

        /// <summary>
        /// The constructor positions children against these two sizes, so they must be set before
        /// it runs, which field initialisers ensure.
        /// </summary>
        private readonly double _popupWidthRequest = MyDevice.GetScaledSize(560);
        private readonly double _popupHeightRequest = MyDevice.GetScaledSize(463);

        public PromotionProductAddPopupView()
        {
            WidthRequest = _popupWidthRequest;
            HeightRequest = _popupHeightRequest;
            BackgroundColor = Color.White;
            
            CornerRadius = MyDevice.GetScaledSize(20);
            Stroke = Color.FromRgb(172, 165, 165);
            StrokeThickness = 0;
            IsClippedToBorder = true;

            _productImage = new CachedImage()
            {
                WidthRequest = _popupWidthRequest,
                HeightRequest = MyDevice.GetScaledSize(332),
                CacheDuration = TimeSpan.FromDays(30),
                BackgroundColor = Color.FromRgb(235, 233, 234),
                Aspect = Aspect.AspectFit
            };

            CustomizableLabel savingsLabel = new CustomizableLabel()
            {
                WidthRequest = MyDevice.GetScaledSize(190),
                HeightRequest = MyDevice.GetScaledSize(28),
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                FontType = MyDevice.FontTypes.MyriadProBold,
                FontSize = MyDevice.GetScaledFontSize(24),
                TextColor = Color.Black,
                Text = "ON PROMOTION"
            };
    
            _promotionTitleLabel = new CustomizableLabel()
            {
                WidthRequest = MyDevice.GetScaledSize(351),
                HeightRequest = MyDevice.GetScaledSize(28),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontType = MyDevice.FontTypes.MyriadProBold,
                FontSize = MyDevice.GetScaledFontSize(24),
                TextColor = Color.FromHex("505658")
            };

            _productNameLabel = new CustomizableLabel()
            {
                WidthRequest = MyDevice.GetScaledSize(351),
                HeightRequest = MyDevice.GetScaledSize(28),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontType = MyDevice.FontTypes.MyriadProBold,
                FontSize = MyDevice.GetScaledFontSize(24),
                TextColor = Color.FromHex("505658")
            };
            
            _productPriceLabel = new CustomizableLabel()
            {
                WidthRequest = MyDevice.GetScaledSize(351),
                HeightRequest = MyDevice.GetScaledSize(28),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontType = MyDevice.FontTypes.MyriadProBold,
                FontSize = MyDevice.GetScaledFontSize(24),
                TextColor = Color.Black
            };

            _addButton = new Button()
            {
                WidthRequest = MyDevice.GetScaledSize(133),
                HeightRequest = MyDevice.GetScaledSize(60),
                BackgroundColor = MyDevice.PromotionDetailPagePromotionAddPopUpAddButtonColor,
                TextColor = Color.White,
                Text = "ADD",
                BorderRadius = 5,
                BorderColor = Color.FromHex("f37221"),
                FontSize = MyDevice.GetScaledFontSize(22)
            };
            _addButton.Clicked += AddButtonOnClicked;
            
            // The image is as wide as the card, so its x offset works out to zero and it fills the
            // top 332 scaled units.
            Children.Add(_productImage, new Point((_popupWidthRequest - _productImage.WidthRequest) / 2, 0));
            // Sits over the image's top-right corner: x is the card width less the label width and
            // a 20-unit margin.
            Children.Add(savingsLabel, new Point(_popupWidthRequest - savingsLabel.WidthRequest - MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(20)));
            // The three labels stack under the image, each 28 units high, and their offsets grow
            // by 10 per row (10, 20, 30), which leaves a 10-unit gap between rows.
            Children.Add(_promotionTitleLabel, new Point(MyDevice.GetScaledSize(30), _productImage.HeightRequest + MyDevice.GetScaledSize(10)));
            Children.Add(_productNameLabel, new Point(MyDevice.GetScaledSize(30), _productImage.HeightRequest + _promotionTitleLabel.HeightRequest + MyDevice.GetScaledSize(20)));
            Children.Add(_productPriceLabel, new Point(MyDevice.GetScaledSize(30), _productImage.HeightRequest + _promotionTitleLabel.HeightRequest + _productNameLabel.HeightRequest + MyDevice.GetScaledSize(30)));
            // Pinned to the bottom-right corner with a 20-unit margin from both edges.
            Children.Add(_addButton, new Point(_popupWidthRequest - _addButton.WidthRequest - MyDevice.GetScaledSize(20), _popupHeightRequest - _addButton.HeightRequest - MyDevice.GetScaledSize(20)));
        }

        private async void AddButtonOnClicked(object sender, EventArgs eventArgs)
        {
            // An out-of-stock product adds nothing and leaves this popup open.
            if (!_product.IsInStock)
            {
                return;
            }
            
            // For type "9" promotions the required product is added instead of this one, one call
            // per unit; a quantity of 3 makes three AddCartProduct calls. The first failed add
            // stops the loop, leaving earlier units in the cart and skipping the follow-up popup.
            // A quantity of zero or less adds nothing but still goes on to the popup.
            if (_promotionEffect != null && _promotionEffect.promotion.PromotionType == "9")
            {
                // The dictionary indexer throws KeyNotFoundException if the required id is absent.
                Product requiredProduct = ProductModel.ProductDictionary[_promotionEffect.requiredProductId];
                for (var i = _promotionEffect.requiredProductQuantity; i > 0; i--)
                {
                    if (!await Cart.Instance.AddCartProduct(requiredProduct))
                    {
                        return;
                    }
                }
            }
            else
            {
                if (!await Cart.Instance.AddCartProduct(_product))
                {
                    return;
                }
            }
            
            // Reached only when every add succeeded.
            MyDevice.mCartLayout.UpdateCartCellLabels();
            // Parent is cast here and again below; if it is not a CustomPopup, the chained access
            // throws NullReferenceException.
            var customPopup = new CustomPopup((Parent as CustomPopup).ParentLayout, false, true);
            var productPopupView = new PromotionProductPopupView() {BindingContext = _product};
            ((Parent as CustomPopup).ParentLayout as RelativeLayout).Children.Add(customPopup, Constraint.Constant(0), Constraint.Constant(0));
            // The hosting popup is destroyed only after the new one has been added and populated,
            // because each step above reaches the layout through Parent.
            customPopup.PopulateContent(productPopupView, productPopupView.WidthRequest, productPopupView.HeightRequest);
            (Parent as CustomPopup)?.Destroy();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // A null context leaves the previous texts and promotion effect in place.
            if (_product == null)
            {
                return;
            }
            
            _promotionEffect = PromotionModel.GetPromotion(_product.ProductID, _product.RealCategoryID, _product.ParentCategory);
            
            ImageModel.SetImageSource(_productImage, _product.ImageName, _product.ProductImagePath,
                _product.ProductImageEnviromentPath);
            // The title label shows the globally selected promotion's title, not a product field.
            _promotionTitleLabel.Text = MyDevice.SelectedPromotion.Title;
            _productNameLabel.Text = _product.Name;
            // Formats to two decimals, so 12.5 shows as "AED 12.50".
            _productPriceLabel.Text = $"AED {_product.DiscountedPrice:0.00}";
        }

        public void Dispose()
        {
            _addButton.Clicked -= AddButtonOnClicked;
            _addButton = null;
            _productImage.Source = null;
            // Clearing the context raises OnBindingContextChanged, which returns early because the
            // product is null.
            BindingContext = null;
        }
    }
}
