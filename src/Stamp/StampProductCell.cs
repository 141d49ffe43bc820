/*
 * Lays out one product row in a fixed-size AbsoluteLayout, with a round image on the left and
 * name, quantity and price stacked to its right. The three labels bind to Product properties and
 * update themselves. The image instead is set in code each time the binding context changes,
 * because its source depends on three product fields passed to ImageModel.
 */
using System;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms;

namespace fenravio.Stamp
{
    /// <summary>
    /// A product included in a stamp card, as listed by IncludedProductsPopUpPage: round image,
    /// name, quantity and price. It only shows the product; SelectableStampProductCell is the one
    /// with a SELECT button.
    /// </summary>
    public class StampProductCell : ViewCell
    {
        /// <summary>
        /// Kept as a field so that OnBindingContextChanged can set its source for each product.
        /// </summary>
        private readonly CachedImage _imageView;

        public StampProductCell()
        {
            var mainLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.GetScaledSize(480),
                HeightRequest = MyDevice.GetScaledSize(130)
            };

            // Starts with a placeholder image and is cropped to a circle; the real source replaces
            // it once a product is bound.
            _imageView = new CachedImage
            {
                Source = "productitem.png",
                Transformations = { new CircleTransformation() }
            };

            var nameLabel = new CustomizableLabel
            {
                FontFamily = "CalibriRegular",
                TextColor = Color.FromHex("#434341"),
                FontSize = MyDevice.GetScaledSize(19),
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Start
            };
            nameLabel.SetBinding(Label.TextProperty, nameof(Product.Name));

            var quantityLabel = new CustomizableLabel
            {
                FontFamily = "CalibriRegular",
                TextColor = Color.FromHex("#989898"),
                FontSize = MyDevice.GetScaledSize(19),
                HorizontalTextAlignment = TextAlignment.Start
            };
            quantityLabel.SetBinding(Label.TextProperty, nameof(Product.Quantity));

            var priceLabel = new CustomizableLabel
            {
                FontFamily = "CalibriRegular",
                TextColor = Color.FromHex("#E20A17"),
                FontSize = MyDevice.GetScaledSize(23),
                HorizontalTextAlignment = TextAlignment.Start
            };
            // The price is shown through ProductPriceConverter, as "AED 0.00".
            priceLabel.SetBinding(Label.TextProperty, nameof(Product.Price), converter: new ProductPriceConverter());

            // The same places as in SelectableStampProductCell.
            mainLayout.Children.Add(_imageView, new Rectangle(0, MyDevice.GetScaledSize(10), MyDevice.GetScaledSize(115), MyDevice.GetScaledSize(115)));
            // The text column starts at a scaled 130, to the right of the 115-wide image, and its
            // rows begin at 15, 62 and 92.
            mainLayout.Children.Add(nameLabel, new Rectangle(MyDevice.GetScaledSize(130), MyDevice.GetScaledSize(15), MyDevice.GetScaledSize(330), MyDevice.GetScaledSize(42)));
            mainLayout.Children.Add(quantityLabel, new Rectangle(MyDevice.GetScaledSize(130), MyDevice.GetScaledSize(62), MyDevice.GetScaledSize(330), MyDevice.GetScaledSize(28)));
            mainLayout.Children.Add(priceLabel, new Rectangle(MyDevice.GetScaledSize(130), MyDevice.GetScaledSize(92), MyDevice.GetScaledSize(330), MyDevice.GetScaledSize(32)));

            View = mainLayout;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Cells can be rebound to nothing while the list recycles them; nothing is loaded then.
            var product = BindingContext as Product;
            if (product == null)
                return;

            // Passes the image name and both image paths to ImageModel.SetImageSource, which sets
            // the image for the newly bound product.
            ImageModel.SetImageSource(_imageView, product.ImageName, product.ProductImagePath, product.ProductImageEnviromentPath);
        }
    }
}
