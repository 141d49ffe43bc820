/*
 * Shows one cart product inside a promotion popup and lets the user step its cart quantity. All
 * display values are filled when a Product becomes the binding context. The buttons then go
 * through the shared cart and refresh the count label and the cart layout's cells after each
 * change. The view finds its host through Parent, so closing works only while it sits directly
 * inside a CustomPopup. Dispose detaches the button handlers and clears the image and the binding
 * context; a second call does nothing.
 */
using System;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace fenravio.Common
{
    /// <summary>
    /// Content of a CustomPopup for a promotion product that is already in the cart (the
    /// BindingContext is the Product): image, promotion title, name, price, and -/count/+ to
    /// change the quantity in the cart. Removing the last unit or tapping Close destroys the popup.
    /// </summary>
    public class PromotionProductPopupView : StackLayout, IDisposable
    {
        private readonly CachedImage _productImage;
        private readonly Label _titleLabel;
        private readonly Label _nameLabel;
        private readonly Label _priceLabel;
        private readonly Label _countLabel;
        private Button _minusButton;
        private Button _plusButton;
        private Button _closeButton;

        /// <summary>
        /// Evaluated on each access, so it is null whenever the context is unset or is not a
        /// Product. The handlers check it before they touch the cart for this reason.
        /// </summary>
        private Product _product => BindingContext as Product;

        public PromotionProductPopupView()
        {
            WidthRequest = MyDevice.GetScaledSize(560);
            HeightRequest = MyDevice.GetScaledSize(600);
            BackgroundColor = Color.White;
            Padding = MyDevice.GetScaledSize(20);

            _productImage = new CachedImage
            {
                WidthRequest = MyDevice.GetScaledSize(520),
                HeightRequest = MyDevice.GetScaledSize(300),
                Aspect = Aspect.AspectFit
            };
            _titleLabel = new Label { FontAttributes = FontAttributes.Bold };
            _nameLabel = new Label();
            _priceLabel = new Label();
            _countLabel = new Label { VerticalTextAlignment = TextAlignment.Center };

            _minusButton = new Button { Text = "-" };
            _minusButton.Clicked += MinusButtonClicked;
            _plusButton = new Button { Text = "+" };
            _plusButton.Clicked += PlusButtonClicked;
            _closeButton = new Button { Text = "Close" };
            _closeButton.Clicked += CloseButtonClicked;

            Children.Add(_productImage);
            Children.Add(_titleLabel);
            Children.Add(_nameLabel);
            Children.Add(_priceLabel);
            Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Children = { _minusButton, _countLabel, _plusButton }
            });
            Children.Add(_closeButton);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // With no product the labels keep their previous text; this is also the path taken
            // when Dispose sets the context to null.
            if (_product == null)
                return;

            ImageModel.SetImageSource(_productImage, _product.ImageName, _product.ProductImagePath,
                _product.ProductImageEnviromentPath);
            _titleLabel.Text = MyDevice.SelectedPromotion?.Title;
            _nameLabel.Text = _product.Name;
            // Uses the promotion price when the product is flagged as in promotion, otherwise
            // Price, which follows the active branch; 12.5 prints as "AED 12.50".
            _priceLabel.Text = $"AED {(_product.IsInPromotion ? _product.DiscountedPrice : _product.Price):0.00}";
            UpdateCount();
        }

        private void UpdateCount()
        {
            _countLabel.Text = _product.ProductNumberInCart.ToString();
            // Also refreshes the shared cart layout's cell labels so the cart view matches the new
            // count, so that layout must exist before any count changes here.
            MyDevice.mCartLayout.UpdateCartCellLabels();
        }

        private async void PlusButtonClicked(object sender, EventArgs e)
        {
            if (_product == null)
                return;
            // The add is awaited before the refresh, so the label shows the quantity after the add
            // has finished.
            await Cart.Instance.AddCartProduct(_product);
            UpdateCount();
        }

        private void MinusButtonClicked(object sender, EventArgs e)
        {
            // At zero there is nothing to remove, so the count cannot be driven below zero from
            // here.
            if (_product == null || _product.ProductNumberInCart == 0)
                return;
            Cart.Instance.RemoveCartProduct(_product);
            UpdateCount();
            // When the count reaches zero the popup closes. The null-conditional skips this when
            // the view is not hosted directly in a CustomPopup.
            if (_product.ProductNumberInCart == 0)
                (Parent as CustomPopup)?.Destroy();
        }

        private void CloseButtonClicked(object sender, EventArgs e)
        {
            (Parent as CustomPopup)?.Destroy();
        }

        public void Dispose()
        {
            // A null minus button marks a view that has already been disposed, which makes
            // repeated calls harmless.
            if (_minusButton == null)
                return;
            _minusButton.Clicked -= MinusButtonClicked;
            _plusButton.Clicked -= PlusButtonClicked;
            _closeButton.Clicked -= CloseButtonClicked;
            _minusButton = null;
            _plusButton = null;
            _closeButton = null;
            _productImage.Source = null;
            BindingContext = null;
        }
    }
}
