using System;
using System.Collections.Generic;
using System.Globalization;
using fenravio.Common;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.MainViews;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using FFImageLoading.Forms;
using Parse;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XLabs2.Forms.Controls;

namespace fenravio
{
    /// <summary>
    /// A product in a GridView2: image, name, quantity and price (the discounted price with the
    /// struck-through regular one while the product is in a promotion), and an ADD TO CART button
    /// (OUT OF STOCK when the active branch has none) that turns into a minus/count/plus strip once
    /// the product is in the cart. Tapping the image or the name opens the product; the heart marks
    /// or unmarks it as a favourite. Every built cell is recorded in BuiltCells.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ProductCellNew : FastGridCell
    {
        /// <summary>
        /// Must be created before the first cell is built (the app does so on start).
        /// </summary>
        public static Queue<ProductCellNew> BuiltCells;

        private BorderAbsoluteLayout _mainAbsoluteLayout;
        private StackLayout _productInfoLayout;
        private CachedImage _productImage;
        private CustomizableLabel _productNameLabel;
        private CustomizableLabel _productQuantityLabel;
        private CustomizableLabel _priceLabel;
        private CustomizableLabel _originalPriceLabel;
        private CustomizableLabel _addToCartLabel;
        private StackLayout _cartItemLayout;
        private CustomizableLabel _minusLabel;
        private CustomizableLabel _countLabel;
        private CustomizableLabel _plusLabel;
        private Image _favoriteImage;

        private TapGestureRecognizer _openProductRecognizer;
        private TapGestureRecognizer _addToCartRecognizer;
        private TapGestureRecognizer _minusRecognizer;
        private TapGestureRecognizer _plusRecognizer;
        private TapGestureRecognizer _favoriteRecognizer;

        private Product _product => BindingContext as Product;

        protected override void InitializeCell()
        {
            if (!BuiltCells.Contains(this))
                BuiltCells.Enqueue(this);

            var cellWidth = CellSize.Width;
            var cellHeight = CellSize.Height;
            // Sizes are fractions of the cell, so the small favourites cells and the large grid
            // cells share one layout; only the font size is fixed.
            var margin = cellWidth * 0.04;
            var innerWidth = cellWidth - 2 * margin;
            var buttonHeight = cellHeight * 0.13;
            var fontSize = MyDevice.GetScaledFontSize(20);

            _mainAbsoluteLayout = new BorderAbsoluteLayout
            {
                WidthRequest = cellWidth,
                HeightRequest = cellHeight,
                BackgroundColor = Color.White,
                Stroke = Color.FromRgb(215, 215, 215),
                StrokeThickness = 0.5,
                CornerRadius = MyDevice.GetScaledSize(10),
                IsClippedToBorder = true
            };

            _productImage = new CachedImage
            {
                WidthRequest = innerWidth,
                HeightRequest = cellHeight * 0.42,
                CacheDuration = TimeSpan.FromDays(30),
                LoadingPlaceholder = "loadingImage.png",
                Aspect = Aspect.AspectFit
            };

            _productNameLabel = new CustomizableLabel
            {
                WidthRequest = innerWidth,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = fontSize,
                TextColor = Color.FromRgb(81, 82, 83),
                LineBreakMode = LineBreakMode.TailTruncation,
                FontType = MyDevice.FontTypes.MyriadProBold
            };

            _productQuantityLabel = new CustomizableLabel
            {
                WidthRequest = innerWidth,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = fontSize * 0.85,
                TextColor = Color.FromRgb(157, 156, 156),
                LineBreakMode = LineBreakMode.TailTruncation,
                FontType = MyDevice.FontTypes.MyriadProRegular
            };

            // The image, name and quantity form the area that opens the product.
            _productInfoLayout = new StackLayout
            {
                WidthRequest = innerWidth,
                Spacing = 0,
                Orientation = StackOrientation.Vertical
            };
            _productInfoLayout.Children.Add(_productImage);
            _productInfoLayout.Children.Add(_productNameLabel);
            _productInfoLayout.Children.Add(_productQuantityLabel);

            _priceLabel = new CustomizableLabel
            {
                WidthRequest = innerWidth / 2,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = fontSize,
                TextColor = MyDevice.PromotionDetailPageProductCellDiscountedPriceTextColor,
                FontType = MyDevice.FontTypes.MyriadProBold
            };

            _originalPriceLabel = new CustomizableLabel
            {
                WidthRequest = innerWidth / 2,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = fontSize * 0.85,
                TextColor = MyDevice.PromotionDetailPageProductCellOriginalPriceTextColor,
                FontType = MyDevice.FontTypes.MyriadProRegular,
                StrikeThroughTextEnabled = true
            };

            _addToCartLabel = new CustomizableLabel
            {
                WidthRequest = innerWidth,
                HeightRequest = buttonHeight,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = fontSize,
                TextColor = Color.White,
                BackgroundColor = MyDevice.PrimaryColor,
                FontType = MyDevice.FontTypes.MyriadProBold,
                Text = "ADD TO CART"
            };

            _minusLabel = CreateStripLabel("-", innerWidth / 3, buttonHeight, fontSize, true);
            _countLabel = CreateStripLabel("", innerWidth / 3, buttonHeight, fontSize, false);
            _plusLabel = CreateStripLabel("+", innerWidth / 3, buttonHeight, fontSize, true);

            _cartItemLayout = new StackLayout
            {
                WidthRequest = innerWidth,
                HeightRequest = buttonHeight,
                Spacing = 0,
                Orientation = StackOrientation.Horizontal
            };
            _cartItemLayout.Children.Add(_minusLabel);
            _cartItemLayout.Children.Add(_countLabel);
            _cartItemLayout.Children.Add(_plusLabel);

            _openProductRecognizer = new TapGestureRecognizer();
            _openProductRecognizer.Tapped += OpenProductTapped;
            _productInfoLayout.GestureRecognizers.Add(_openProductRecognizer);

            _addToCartRecognizer = new TapGestureRecognizer();
            _addToCartRecognizer.Tapped += AddToCartTapped;
            _addToCartLabel.GestureRecognizers.Add(_addToCartRecognizer);

            _minusRecognizer = new TapGestureRecognizer();
            _minusRecognizer.Tapped += MinusTapped;
            _minusLabel.GestureRecognizers.Add(_minusRecognizer);

            _plusRecognizer = new TapGestureRecognizer();
            _plusRecognizer.Tapped += AddToCartTapped;
            _plusLabel.GestureRecognizers.Add(_plusRecognizer);

            _favoriteImage = new Image
            {
                WidthRequest = cellWidth * 0.16,
                HeightRequest = cellWidth * 0.16
            };
            _favoriteRecognizer = new TapGestureRecognizer();
            _favoriteRecognizer.Tapped += FavoriteTapped;
            _favoriteImage.GestureRecognizers.Add(_favoriteRecognizer);

            // Only one of the two cart controls shows: ADD TO CART while none is in the cart, the
            // strip otherwise. Both follow the bound product's count.
            _addToCartLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(Product.ProductNumberInCart), converter: new CountIsZeroConverter(true));
            _cartItemLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(Product.ProductNumberInCart), converter: new CountIsZeroConverter(false));
            _countLabel.SetBinding(Label.TextProperty, nameof(Product.ProductNumberInCart));

            var priceY = cellHeight - margin - buttonHeight - MyDevice.GetScaledSize(8) - _priceLabel.FontSize * 1.4;
            _mainAbsoluteLayout.Children.Add(_productInfoLayout, new Point(margin, margin));
            _mainAbsoluteLayout.Children.Add(_priceLabel, new Point(margin, priceY));
            _mainAbsoluteLayout.Children.Add(_originalPriceLabel, new Point(margin + innerWidth / 2, priceY));
            _mainAbsoluteLayout.Children.Add(_addToCartLabel, new Point(margin, cellHeight - margin - buttonHeight));
            _mainAbsoluteLayout.Children.Add(_cartItemLayout, new Point(margin, cellHeight - margin - buttonHeight));
            _mainAbsoluteLayout.Children.Add(_favoriteImage, new Point(cellWidth - margin - _favoriteImage.WidthRequest, margin));

            View = _mainAbsoluteLayout;
        }

        private static CustomizableLabel CreateStripLabel(string text, double width, double height, double fontSize, bool isButton)
        {
            return new CustomizableLabel
            {
                WidthRequest = width,
                HeightRequest = height,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = fontSize,
                TextColor = isButton ? Color.White : Color.FromRgb(81, 82, 83),
                BackgroundColor = isButton ? MyDevice.GreenColor : Color.White,
                FontType = MyDevice.FontTypes.MyriadProBold,
                Text = text
            };
        }

        /// <summary>
        /// Runs for every bound product, so every shown text is written again here.
        /// </summary>
        protected override void SetupCell(bool isRecycled)
        {
            if (_product == null)
                return;

            _productNameLabel.Text = _product.Name;
            _productQuantityLabel.Text = _product.Quantity;

            _priceLabel.Text = _product.IsInPromotion ? $"AED {_product.DiscountedPrice:0.00}" : $"AED {_product.Price:0.00}";
            _originalPriceLabel.Text = _product.IsInPromotion ? $"AED {_product.Price:0.00}" : "";
            _originalPriceLabel.IsVisible = _product.IsInPromotion && _product.DiscountedPrice != _product.Price;
            // The cart takes no product the active branch has run out of.
            _addToCartLabel.Text = _product.IsInStock ? "ADD TO CART" : "OUT OF STOCK";

            ImageModel.SetImageSource(_productImage, _product.ImageName, _product.ProductImagePath, _product.ProductImageEnviromentPath);
            SetFavoriteImage();
        }

        private void SetFavoriteImage()
        {
            _favoriteImage.Source = FavoriteModel.FavoriteDictionary.Contains(_product.ProductID)
                ? "ProductCell_FavoriteOn.png"
                : "ProductCell_FavoriteOff.png";
        }

        /// <summary>
        /// Marks or unmarks the product as a favourite: the local table, the home page's favourites
        /// strip when the home page is shown, and the signed-in user's favourites on the server.
        /// </summary>
        private async void FavoriteTapped(object sender, EventArgs e)
        {
            var product = _product;
            if (product == null)
                return;

            var homePage = MyDevice.currentPage as BrowseCategoriesPage;
            if (FavoriteModel.FavoriteDictionary.Contains(product.ProductID))
            {
                FavoriteModel.RemoveProductID(product.ProductID);
                homePage?.RemoveProductFromFavorites(product);
            }
            else
            {
                FavoriteModel.AddProductID(product.ProductID);
                homePage?.AddProductToFavorites(product);
            }
            if (_product == product)
                SetFavoriteImage();

            if (ParseUser.CurrentUser != null)
                await FavoriteModel.SendFavoritesToRemote(FavoritiesClassFunctions.GetProductIdString());
        }

        /// <summary>
        /// The product page reads SelectedProduct when it is built, so it is set before the load.
        /// </summary>
        private void OpenProductTapped(object sender, EventArgs e)
        {
            if (_product == null)
                return;

            MyDevice.SelectedProduct = _product;
            MyDevice.rootPage.LoadProductDetailPage();
        }

        private async void AddToCartTapped(object sender, EventArgs e)
        {
            if (_product == null)
                return;

            await Cart.Instance.AddCartProduct(_product);
        }

        /// <summary>
        /// Removing the last unit asks for confirmation first, as on the product page.
        /// </summary>
        private async void MinusTapped(object sender, EventArgs e)
        {
            var product = _product;
            if (product == null)
                return;

            if (product.ProductNumberInCart == 1)
            {
                AlertClass alert = AlertModel.GetAlert(AlertType.Cart_Remove_Confirmation);
                var deleteFromCart = await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText, alert.CancelText);
                if (!deleteFromCart)
                    return;
            }

            Cart.Instance.RemoveCartProduct(product);
        }

        /// <summary>
        /// Unhooks every tap of the cell, so the page that showed it can be collected. The cell
        /// takes no more taps afterwards.
        /// </summary>
        public void RemoveTapRecognizers()
        {
            if (_openProductRecognizer == null)
                return;

            _openProductRecognizer.Tapped -= OpenProductTapped;
            _productInfoLayout.GestureRecognizers.Remove(_openProductRecognizer);
            _openProductRecognizer = null;

            _addToCartRecognizer.Tapped -= AddToCartTapped;
            _addToCartLabel.GestureRecognizers.Remove(_addToCartRecognizer);
            _addToCartRecognizer = null;

            _minusRecognizer.Tapped -= MinusTapped;
            _minusLabel.GestureRecognizers.Remove(_minusRecognizer);
            _minusRecognizer = null;

            _plusRecognizer.Tapped -= AddToCartTapped;
            _plusLabel.GestureRecognizers.Remove(_plusRecognizer);
            _plusRecognizer = null;

            _favoriteRecognizer.Tapped -= FavoriteTapped;
            _favoriteImage.GestureRecognizers.Remove(_favoriteRecognizer);
            _favoriteRecognizer = null;
        }

        /// <summary>
        /// True for a count of zero when visibleAtZero, otherwise true for any other count.
        /// </summary>
        private class CountIsZeroConverter : IValueConverter
        {
            private readonly bool _visibleAtZero;

            public CountIsZeroConverter(bool visibleAtZero)
            {
                _visibleAtZero = visibleAtZero;
            }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var isZero = !(value is int) || (int)value == 0;
                return isZero == _visibleAtZero;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
