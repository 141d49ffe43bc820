using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace fenravio.Common.ViewCells
{
    /// <summary>
    /// A row of the cart list: image, name, quantity, line price, and a minus/count/plus strip
    /// that changes the product's units in the cart.
    /// </summary>
    [Xamarin.Forms.Internals.Preserve(AllMembers = true)]
    public class CartCellNew : ViewCell
    {
        /// <summary>
        /// The cells bound to a product, so the cart layout and pages can refresh or dispose them.
        /// It must be created before the first cell is bound.
        /// </summary>
        public static Queue<CartCellNew> BuiltCells;

        /// <summary>
        /// Per ProductID, whether a remove confirmation is open for that product; further minus
        /// taps on it are ignored meanwhile. The cart layout creates it.
        /// </summary>
        public static Dictionary<string, bool> deleteIsOpenDictionary;

        private AbsoluteLayout _mainAbsoluteLayout;
        private CachedImage _productImage;
        private CustomizableLabel _productNameLabel;
        private CustomizableLabel _productQuantityLabel;
        private CustomizableLabel _priceLabel;
        private CustomizableLabel _numberLabel;
        private CustomizableLabel _minusLabel;
        private CustomizableLabel _plusLabel;

        private TapGestureRecognizer _minusTapRecognizer;
        private TapGestureRecognizer _plusTapRecognizer;

        private readonly LinePriceConverter _linePriceConverter;

        /// <summary>
        /// Null while no product is bound.
        /// </summary>
        public Product product => BindingContext as Product;

        public CartCellNew()
        {
            _linePriceConverter = new LinePriceConverter(this);

            _mainAbsoluteLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.GetScaledSize(550),
                HeightRequest = MyDevice.GetScaledSize(150),
                BackgroundColor = Color.White
            };

            _productImage = new CachedImage
            {
                WidthRequest = MyDevice.GetScaledSize(110),
                HeightRequest = MyDevice.GetScaledSize(110),
                CacheDuration = TimeSpan.FromDays(30),
                Aspect = Aspect.AspectFit
            };

            _productNameLabel = new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(250),
                HeightRequest = MyDevice.GetScaledSize(56),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(22),
                TextColor = Color.FromRgb(67, 67, 65),
                FontType = MyDevice.FontTypes.MyriadProBold
            };

            _productQuantityLabel = new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(250),
                HeightRequest = MyDevice.GetScaledSize(30),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(18),
                TextColor = Color.FromRgb(152, 152, 152),
                FontType = MyDevice.FontTypes.MyriadProRegular
            };

            _priceLabel = new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(150),
                HeightRequest = MyDevice.GetScaledSize(40),
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(22),
                TextColor = Color.FromRgb(67, 67, 65),
                FontType = MyDevice.FontTypes.MyriadProBold
            };

            _minusLabel = NewStripButton("-");

            _numberLabel = new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(50),
                HeightRequest = MyDevice.GetScaledSize(45),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(24),
                TextColor = Color.FromRgb(67, 67, 65),
                FontType = MyDevice.FontTypes.MyriadProBold
            };

            _plusLabel = NewStripButton("+");

            _minusTapRecognizer = new TapGestureRecognizer();
            _minusTapRecognizer.Tapped += MinusTapped;
            _minusLabel.GestureRecognizers.Add(_minusTapRecognizer);

            _plusTapRecognizer = new TapGestureRecognizer();
            _plusTapRecognizer.Tapped += PlusTapped;
            _plusLabel.GestureRecognizers.Add(_plusTapRecognizer);

            // Image on the left, name and quantity in the middle, price top right and the
            // minus/count/plus strip bottom right.
            _mainAbsoluteLayout.Children.Add(_productImage, new Point(MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(20)));
            _mainAbsoluteLayout.Children.Add(_productNameLabel, new Point(MyDevice.GetScaledSize(145), MyDevice.GetScaledSize(15)));
            _mainAbsoluteLayout.Children.Add(_productQuantityLabel, new Point(MyDevice.GetScaledSize(145), MyDevice.GetScaledSize(75)));
            _mainAbsoluteLayout.Children.Add(_priceLabel, new Point(MyDevice.GetScaledSize(380), MyDevice.GetScaledSize(15)));
            _mainAbsoluteLayout.Children.Add(_minusLabel, new Point(MyDevice.GetScaledSize(390), MyDevice.GetScaledSize(85)));
            _mainAbsoluteLayout.Children.Add(_numberLabel, new Point(MyDevice.GetScaledSize(435), MyDevice.GetScaledSize(85)));
            _mainAbsoluteLayout.Children.Add(_plusLabel, new Point(MyDevice.GetScaledSize(485), MyDevice.GetScaledSize(85)));

            View = _mainAbsoluteLayout;
        }

        /// <summary>
        /// A green square with a white sign, the minus or the plus of the strip.
        /// </summary>
        private static CustomizableLabel NewStripButton(string text)
        {
            return new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(45),
                HeightRequest = MyDevice.GetScaledSize(45),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(28),
                TextColor = Color.White,
                BackgroundColor = MyDevice.GreenColor,
                FontType = MyDevice.FontTypes.MyriadProBold,
                Text = text
            };
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (product == null)
            {
                // An unbound cell leaves the shared queue, since its users read product.
                if (BuiltCells != null && BuiltCells.Contains(this))
                    BuiltCells = new Queue<CartCellNew>(BuiltCells.Where(cell => cell != this));
                return;
            }

            Restart();
        }

        /// <summary>
        /// Shows the bound product again from scratch: texts, image, count and price; the cell
        /// joins BuiltCells again if a page's Dispose took it out.
        /// </summary>
        public void Restart()
        {
            if (product == null)
                return;

            if (!BuiltCells.Contains(this))
                BuiltCells.Enqueue(this);

            _productNameLabel.Text = product.Name;
            _productQuantityLabel.Text = product.Quantity;
            ImageModel.SetImageSource(_productImage, product.ImageName, product.ProductImagePath, product.ProductImageEnviromentPath);

            UpdateNumberLabel();
            UpdatePriceLabel();
        }

        /// <summary>
        /// The line price is the regular unit price times the units; promotion discounts are shown
        /// as the cart's Total Discount. Bound to the count, so it follows every change of it;
        /// binding again also picks up a new unit price.
        /// </summary>
        public void UpdatePriceLabel()
        {
            _priceLabel.SetBinding(Label.TextProperty, nameof(Product.ProductNumberInCart), converter: _linePriceConverter);
        }

        /// <summary>
        /// Bound to the product's count, so it follows every change of it.
        /// </summary>
        public void UpdateNumberLabel()
        {
            _numberLabel.SetBinding(Label.TextProperty, nameof(Product.ProductNumberInCart));
        }

        private async void PlusTapped(object sender, EventArgs e)
        {
            if (product == null)
                return;

            await Cart.Instance.AddCartProduct(product);
        }

        /// <summary>
        /// Removing the last unit asks for confirmation first, as on the product page; any higher
        /// count loses one unit straight away.
        /// </summary>
        private async void MinusTapped(object sender, EventArgs e)
        {
            var currentProduct = product;
            if (currentProduct == null)
                return;

            if (currentProduct.ProductNumberInCart == 1)
            {
                bool isOpen;
                if (deleteIsOpenDictionary.TryGetValue(currentProduct.ProductID, out isOpen) && isOpen)
                    return;

                deleteIsOpenDictionary[currentProduct.ProductID] = true;
                AlertClass alert = AlertModel.GetAlert(AlertType.Cart_Remove_Confirmation);
                var deleteFromCart = await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText, alert.CancelText);
                deleteIsOpenDictionary[currentProduct.ProductID] = false;

                if (!deleteFromCart)
                    return;
            }

            Cart.Instance.RemoveCartProduct(currentProduct);
        }

        /// <summary>
        /// Releases the image. The cart list is shared by all pages and keeps its cells, so the
        /// rest of the row stays usable; Restart loads the image again.
        /// </summary>
        public void Dispose()
        {
            _productImage.Source = null;
        }

        /// <summary>
        /// Turns the bound count into the line price of the cell's product.
        /// </summary>
        private class LinePriceConverter : IValueConverter
        {
            private readonly CartCellNew _cell;

            public LinePriceConverter(CartCellNew cell)
            {
                _cell = cell;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                if (_cell.product == null || !(value is int))
                    return "";

                return string.Format("AED {0:0.00}", _cell.product.Price * (int)value);
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
