/*
 * Builds the detail screen for MyDevice.SelectedProduct: an image carousel, a name and description
 * panel, an optional subtitle panel, a price row and a cart control, all stacked in a scrolling
 * layout below a header. The constructor calls InitializeLayout, which creates the containers,
 * adds the cart layout held on MyDevice, and calls PopulateScrollViewLayout to build the content
 * and chain it with RelativeLayout constraints. The cart area is either an add button or a
 * remove/count/add stepper. ToggleCartLayouts picks one from ProductNumberInCart, and a binding on
 * the count label reruns it whenever the count text changes. Tap handlers call Cart.Instance and
 * then restart matching CartCellNew cells, and OnDisappearing detaches the handlers through
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using fenravio.Common;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Common.ViewCells;
using fenravio.Common.Views;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using FFImageLoading.Forms;
using Microsoft.AppCenter.Crashes;
using XLabs2.Forms.Controls;
using Xamarin.Forms;
using Raspberry.Common.Views;
using RelativeLayout = MR.Gestures.RelativeLayout;

namespace fenravio.MainViews
{
    #region Views

    /// <summary>
    /// Every section reads MyDevice.SelectedProduct once during construction, so it must be set
    /// before the page is created. Only the count label stays bound, and it stays bound to the
    /// product object that was current at that moment.
    /// </summary>
    public class ProductDetailPage : IPage
    {
        #region RelativeLayouts

        /// <summary>
        /// _mainRelativeLayout becomes the page Content and holds mMidLayout and the cart layout.
        /// _scrollViewLayout is the scroll view's content, where PopulateScrollViewLayout chains
        /// the product sections.
        /// </summary>
        private RelativeLayout _mainRelativeLayout, _scrollViewLayout;
        private ScrollView _scrollView;

        #endregion

        #region CustomXamarinElements

        /// <summary>
        /// Carousel with one ProductDetailImageView per image source. It sits at the top of the
        /// scroll content, and the info panel is placed below its bottom edge.
        /// </summary>
        private CarouselView.FormsPlugin.Abstractions.CarouselViewControl _productDetailImage;
        /// <summary>
        /// _addToCartBorder and CartItemLayout get the same position and size. ToggleCartLayouts
        /// keeps exactly one of them visible.
        /// </summary>
        private Border _plusBorder, _addToCartBorder;
        /// <summary>
        /// Horizontal grid for the also-viewed section. It is built over viewedProducts and is only
        /// placed on the page when that list has items.
        /// </summary>
        private GridView2 _viewedProductsGrid;

        #endregion

        #region Border Gestures

        /// <summary>
        /// Kept in fields so Dispose can detach these same recognizer instances and their Tapped
        /// handlers.
        /// </summary>
        TapGestureRecognizer _plusBorderGestureRecognizer,
            _addToCartBorderGestureRecognizer,
            _addProducGestureRecognizer,
            _removeProductGestureRecognizer;

        #endregion

        #region Cart Elements

        /// <summary>
        /// Stepper shown while the product is in the cart: the remove image on the left, the count
        /// label in the middle and the add image on the right, all as tall as the add button.
        /// </summary>
        private BorderAbsoluteLayout CartItemLayout;
        private Image _productAddImage, _productRemoveImage;
        /// <summary>
        /// Bound to ProductNumberInCart of the selected product. Its Text changes drive
        /// ToggleCartLayouts.
        /// </summary>
        private CustomizableLabel _countLabel;

        #endregion

        #region Constructor

        public ProductDetailPage()
        {
            // Device.OnPlatform takes iOS, Android and Windows Phone values in that order, so only
            // iOS gets a 20-unit top inset.
            Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);
            mMainLayout = _mainRelativeLayout;
            // Keeps the cart layout instance held on MyDevice. InitializeCartLayout adds that same
            // instance to this page.
            mCartLayout = MyDevice.mCartLayout;
            InitializeLayout();
        }

        #endregion

        /// <summary>
        /// Order matters here. _mainRelativeLayout must exist before InitializeCartLayout adds to
        /// it, and _scrollViewLayout must exist before PopulateScrollViewLayout fills it. Header
        /// must exist before the scroll view's height is computed, and Header must be in mMidLayout
        /// before the scroll view is constrained to it.
        /// </summary>
        private void InitializeLayout()
        {
            mMainLayout = new RelativeLayout();
            mMidLayout = new RelativeLayout() { Padding = 0 };
            _mainRelativeLayout = new RelativeLayout()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.FromRgb(245, 245, 245)
            };

            // mMidLayout holds the header and the scroll view at the origin. The cart layout is
            // its sibling in the same parent rather than part of the scrolling content.
            _mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            _scrollViewLayout = new RelativeLayout()
            {
                WidthRequest = MyDevice.ScreenWidth, BackgroundColor = Color.FromRgb(248, 247, 245)
            };

            // Created before the scroll view, because its HeightRequest sets the scroll view's
            // height and its bottom edge sets the scroll view's top.
            Header = new Header(MyDevice.ProductHeaderColor, false, true, true, "", "", default(Color), MyDevice.FontTypes.MyriadProRegular, 24, TextAlignment.Center, MyDevice.BackButtonColor, 87);
            // Subscribed here and unsubscribed in Dispose.
            Header.CartButtonClicked += CartButtonTapped;

            InitializeCartLayout();
            PopulateScrollViewLayout();

            // Height is ScreenHeight minus the header's requested height, so header and scroll
            // view together fill the screen. For example, a 640 screen with an 80 header leaves
            // 560 for scrolling.
            _scrollView = new ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight - Header.HeightRequest,
                Content = _scrollViewLayout
            };

            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));
            mMidLayout.Children.Add(_scrollView, Constraint.Constant(0), Constraint.RelativeToView(Header, (layout, view) => view.Bounds.Bottom));

            MyDevice.currentPage = this;
            Content = _mainRelativeLayout;
        }

        /// <summary>
        /// Builds every content section, wires the tap gestures, then chains the sections
        /// vertically in _scrollViewLayout. Each section's top is a constraint on the previous
        /// section's bottom, so moving or removing a section means retargeting the RelativeToView
        /// of the one after it. Any exception is reported through Crashes.TrackError, and the page
        /// keeps whatever had been added before the failure.
        /// </summary>
        private void PopulateScrollViewLayout()
        {
            try
            {
                #region ProductDetailImage

                // A missing or empty image list gives the carousel an empty list as ItemsSource
                // rather than null.
                _productDetailImage = new CarouselView.FormsPlugin.Abstractions.CarouselViewControl()
                {
                    WidthRequest = MyDevice.ScreenWidth,
                    HeightRequest = MyDevice.GetScaledSize(445),
                    Position = 0,
                    InterPageSpacing = 0,
                    Orientation = CarouselView.FormsPlugin.Abstractions.CarouselViewOrientation.Horizontal,
                    ShowIndicators = true,
                    ShowArrows = false,
                    ItemsSource = PopulateImageSourceList(MyDevice.SelectedProduct.ProductDetailImageList),
                    ItemTemplate = new DataTemplate(typeof(ProductDetailImageView)),
                };
                #endregion

                #region PlusBorder
                var plusLabel = new CustomizableLabel()
                {
                    WidthRequest = MyDevice.GetScaledSize(297),
                    HeightRequest = MyDevice.GetScaledSize(40),
                    AutomationId = "plusLabel",
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = Color.White,
                    FontSize = MyDevice.GetScaledFontSize(29.62),
                    FontType = MyDevice.FontTypes.MyriadProRegular,
                    Text = "+"
                };

                // Takes its size from plusLabel so the rounded border fits the label exactly.
                _plusBorder = new Border()
                {
                    WidthRequest = plusLabel.WidthRequest,
                    HeightRequest = plusLabel.HeightRequest,
                    AutomationId = "plusBorder",
                    IsClippedToBorder = true,
                    StrokeThickness = 0,
                    BackgroundColor = MyDevice.GreenColor,
                    CornerRadius = MyDevice.GetScaledSize(60),
                    Content = plusLabel
                };
                #endregion

                #region ProductInfoPanelLayout
                // The requested width is 614 with 13 of margin on each side. The width actually
                // used comes from the RelativeToParent constraint when the panel is added.
                var productInfoPanelLayout = new StackLayout
                {
                    WidthRequest = MyDevice.GetScaledSize(614),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.White,
                    Padding = new Thickness(MyDevice.GetScaledSize(30), MyDevice.GetScaledSize(18), MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(15)),
                    Orientation = StackOrientation.Vertical,
                    Margin = new Thickness(MyDevice.GetScaledSize(13), MyDevice.GetScaledSize(0), MyDevice.GetScaledSize(13), MyDevice.GetScaledSize(10)),
                };

                // Name in bold, then a space and the quantity in regular weight, all in one label.
                // Both spans use the same grey.
                var formattedText = new FormattedString();
                formattedText.Spans.Add(new Span { Text = MyDevice.SelectedProduct.Name, ForegroundColor = Color.FromRgb(81, 82, 82), FontAttributes = FontAttributes.Bold });
                formattedText.Spans.Add(new Span { Text = " " + MyDevice.SelectedProduct.Quantity, ForegroundColor = Color.FromRgb(81, 82, 82) });

                var productNameLabel = new CustomizableLabel
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = MyDevice.GetScaledFontSize(24),
                    FontType = MyDevice.FontTypes.MyriadProRegular,
                    FormattedText = formattedText
                };

                var productDescriptionLabel = new CustomizableLabel
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = MyDevice.GetScaledFontSize(22),
                    FontType = MyDevice.FontTypes.MyriadProRegular,
                    TextColor = Color.FromRgb(81, 82, 83),
                    Text = MyDevice.SelectedProduct.Description
                };
                productInfoPanelLayout.Children.Add(productNameLabel);
                productInfoPanelLayout.Children.Add(productDescriptionLabel);
                #endregion

                #region ProductSubInfoPanelLayout

                // Same styling as the info panel. It is only added when SubTitle or SubDescription
                // has text.
                var productSubInfoPanelLayout = new StackLayout
                {
                    WidthRequest = MyDevice.GetScaledSize(614),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.White,
                    Padding = new Thickness(MyDevice.GetScaledSize(30), MyDevice.GetScaledSize(18), MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(15)),
                    Orientation = StackOrientation.Vertical,
                    Margin = new Thickness(MyDevice.GetScaledSize(13), MyDevice.GetScaledSize(0), MyDevice.GetScaledSize(13), MyDevice.GetScaledSize(10)),
                };

                var subTitleTitleLabel = new CustomizableLabel
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = MyDevice.GetScaledFontSize(24),
                    FontType = MyDevice.FontTypes.MyriadProBold,
                    TextColor = Color.FromRgb(81, 82, 83),
                    Text = MyDevice.SelectedProduct.SubTitle
                };

                var subInfoLabel = new CustomizableLabel
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = MyDevice.GetScaledFontSize(20.46),
                    FontType = MyDevice.FontTypes.MyriadProRegular,
                    TextColor = Color.FromRgb(81, 82, 83),
                    Text = MyDevice.SelectedProduct.SubDescription
                };

                productSubInfoPanelLayout.Children.Add(subTitleTitleLabel);
                productSubInfoPanelLayout.Children.Add(subInfoLabel);
                #endregion

                #region PriceLayout
                // Bordered box for the title and the price, which are placed by absolute points
                // computed from the box's own requested sizes.
                var priceLayout = new BorderAbsoluteLayout()
                {
                    WidthRequest = MyDevice.GetScaledSize(614),
                    HeightRequest = MyDevice.GetScaledSize(78),
                    BackgroundColor = Color.White,
                    Stroke = Color.FromRgb(215, 215, 215),
                    CornerRadius = MyDevice.GetScaledSize(20),
                    StrokeThickness = 0.5
                };

                var titleLabel = new CustomizableLabel
                {
                    WidthRequest = MyDevice.GetScaledSize(585),
                    HeightRequest = MyDevice.GetScaledSize(30),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = MyDevice.GetScaledFontSize(24),
                    FontType = MyDevice.FontTypes.MyriadProBold,
                    TextColor = Color.FromRgb(81, 82, 83),
                    Text = "Price"
                };

                var priceLabel = new CustomizableLabel
                {
                    WidthRequest = MyDevice.GetScaledSize(585),
                    HeightRequest = MyDevice.GetScaledSize(36),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.End,
                    FontSize = MyDevice.GetScaledFontSize(30),
                    FontType = MyDevice.FontTypes.MyriadProRegular,
                    TextColor = Color.FromRgb(81, 82, 83),
                    Text = MyDevice.SelectedProduct.IsInPromotion
                        ? $"AED {MyDevice.SelectedProduct.DiscountedPrice:0.00}"
                        : $"AED {MyDevice.SelectedProduct.Price:0.00}"
                };

                // Vertically centred. With unscaled heights 78 and 30, the top is (78 - 30) / 2 =
                // 24, and x is a 26-unit left inset.
                priceLayout.Children.Add(titleLabel, new Point(MyDevice.GetScaledSize(26),
                    (priceLayout.HeightRequest - titleLabel.HeightRequest) / 2));
                // Right inset of 26. In unscaled terms x = 614 - 585 - 26 = 3, and End alignment
                // pushes the amount to the right edge of the 585-wide label.
                priceLayout.Children.Add(priceLabel, new Point(priceLayout.WidthRequest - priceLabel.WidthRequest - MyDevice.GetScaledSize(26),
                    (priceLayout.HeightRequest - priceLabel.HeightRequest) / 2));

                #endregion

                #region AddToCartLayout

                var addtoCartFormattedText = new FormattedString();
                addtoCartFormattedText.Spans.Add(new Span { Text = "A d d   t o   C a r t", FontSize = MyDevice.GetScaledFontSize(30), ForegroundColor = Color.White });

                var addToCartLabel = new CustomizableLabel
                {
                    WidthRequest = MyDevice.GetScaledSize(550),
                    HeightRequest = MyDevice.GetScaledSize(95),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontType = MyDevice.FontTypes.MyriadProRegular,
                    FormattedText = addtoCartFormattedText
                };

                #endregion

                #region AddToCartBorder
                // Same size as addToCartLabel. Tapping it adds the product through
                // AddProductInCart.
                _addToCartBorder = new Border()
                {
                    WidthRequest = addToCartLabel.WidthRequest,
                    HeightRequest = addToCartLabel.HeightRequest,
                    IsClippedToBorder = true,
                    StrokeThickness = 0,
                    BackgroundColor = MyDevice.PrimaryColor,
                    CornerRadius = MyDevice.GetScaledSize(60),
                    Content = addToCartLabel
                };
                #endregion

                #region CartItemBorder

                // Sized like the add-to-cart label so it can take the add button's place at the
                // same spot.
                CartItemLayout = new BorderAbsoluteLayout()
                {
                    WidthRequest = addToCartLabel.WidthRequest,
                    HeightRequest = addToCartLabel.HeightRequest,
                    BackgroundColor = Color.White,
                    CornerRadius = MyDevice.GetScaledSize(10),
                    Stroke = Color.FromRgb(172, 165, 165),
                    StrokeThickness = 1,
                    IsClippedToBorder = true
                };

                _productAddImage = new Image
                {
                    WidthRequest = MyDevice.GetScaledSize(95),
                    HeightRequest = MyDevice.GetScaledSize(95),
                    Source = "ProductDetailAdd.png"
                };

                _productRemoveImage = new Image
                {
                    WidthRequest = MyDevice.GetScaledSize(95),
                    HeightRequest = MyDevice.GetScaledSize(95),
                    Source = "ProductDetailRemove.png"
                };

                // Text is set from the current count here and also bound below, so the label shows
                // the count even before the binding applies.
                _countLabel = new CustomizableLabel
                {
                    WidthRequest = MyDevice.GetScaledSize(360),
                    HeightRequest = MyDevice.GetScaledSize(95),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontSize = MyDevice.GetScaledFontSize(30),
                    FontType = MyDevice.FontTypes.MyriadProBold,
                    TextColor = Color.FromRgb(81, 82, 83),
                    Text = MyDevice.SelectedProduct.ProductNumberInCart.ToString()
                };

                // The binding is declared before the BindingContext is set, so it tracks
                // ProductNumberInCart on this product object from the moment the context is
                // assigned.
                _countLabel.SetBinding(Label.TextProperty, "ProductNumberInCart");
                _countLabel.BindingContext = MyDevice.SelectedProduct;

                // Subscribed after the context is set, so the handler only sees later count
                // changes. The initial visibility comes from the ToggleCartLayouts call at the end
                // of this method.
                _countLabel.PropertyChanged += CountLabelOnPropertyChanged;

                // In unscaled x positions the three children tile the 550-wide box: the remove
                // image covers 0 to 95, the count label 95 to 455 and the add image 455 to 550.
                CartItemLayout.Children.Add(_productRemoveImage, new Point(0, 0));
                CartItemLayout.Children.Add(_countLabel, new Point(MyDevice.GetScaledSize(95), 0));
                CartItemLayout.Children.Add(_productAddImage, new Point(MyDevice.GetScaledSize(455), 0));

                #endregion

                #region PeopleAlsoViewedLayout
                var peopleAlsoViewedLayout =
                    new AbsoluteLayout()
                    {
                        WidthRequest = MyDevice.ScreenWidth,
                        HeightRequest = MyDevice.GetScaledSize(378),
                        BackgroundColor = Color.White
                    };

                var peopleAlsoViewedLabel = new CustomizableLabel
                {
                    WidthRequest = MyDevice.GetScaledSize(352),
                    HeightRequest = MyDevice.GetScaledSize(40),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Start,
                    FontSize = MyDevice.GetScaledFontSize(30),
                    FontType = MyDevice.FontTypes.MyriadProBold,
                    TextColor = Color.FromRgb(81, 82, 83),
                    Text = "People Also Viewed"
                };

                // Items for the also-viewed grid. The section's label and grid, and the section
                // itself, are only placed when this list has at least one item.
                List<Product> viewedProducts = new List<Product>();

                // Cells are 70 percent of the scaled 306 by 367 size. In unscaled terms 367 × 0.7
                // = 256.9, about the grid's 257 height, so the grid holds one row that scrolls
                // sideways.
                _viewedProductsGrid = new GridView2
                {
                    IsHorizontal = true,
                    BackgroundColor = Color.Transparent,
                    ItemTemplate = new DataTemplate(typeof(ProductCellNew)),
                    WidthRequest = MyDevice.ScreenWidth,
                    HeightRequest = MyDevice.GetScaledSize(257),
                    ItemWidth = MyDevice.GetScaledSize(306) * 0.7,
                    ItemHeight = MyDevice.GetScaledSize(367) * 0.7,
                    SelectionEnabled = false,
                    IsScrollEnabled = true,
                    ItemsSource = viewedProducts,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Start,
                    ContentPaddingLeft = 0,
                    ContentPaddingRight = 0,
                    Padding = 0,
                    ColumnSpacing = MyDevice.GetScaledSize(10),
                    RowSpacing = MyDevice.GetScaledSize(10)
                };

                if (viewedProducts.Count > 0)
                {
                    peopleAlsoViewedLayout.Children.Add(peopleAlsoViewedLabel,
                        new Point(MyDevice.GetScaledSize(16), MyDevice.GetScaledSize(16)));

                    peopleAlsoViewedLayout.Children.Add(_viewedProductsGrid,
                        new Point(MyDevice.GetScaledSize(16), MyDevice.GetScaledSize(75)));
                }
                #endregion

                #region Grid Gestures

                // The add button and the add image both end in Cart.Instance.AddCartProduct. The
                // remove image asks for confirmation when only one unit is left.
                _plusBorderGestureRecognizer = new TapGestureRecognizer();
                _plusBorderGestureRecognizer.Tapped += PlusBorderTapped;
                _plusBorder.GestureRecognizers.Add(_plusBorderGestureRecognizer);

                _addToCartBorderGestureRecognizer = new TapGestureRecognizer();
                _addToCartBorderGestureRecognizer.Tapped += AddToCartBorderTapped;
                _addToCartBorder.GestureRecognizers.Add(_addToCartBorderGestureRecognizer);

                _addProducGestureRecognizer = new TapGestureRecognizer();
                _addProducGestureRecognizer.Tapped += AddToCartImageTapped;
                _productAddImage.GestureRecognizers.Add(_addProducGestureRecognizer);

                _removeProductGestureRecognizer = new TapGestureRecognizer();
                _removeProductGestureRecognizer.Tapped += RemoveFromCartImageTapped;
                _productRemoveImage.GestureRecognizers.Add(_removeProductGestureRecognizer);

                #endregion

                // Carousel at the top. Every later section hangs off its bottom edge through the
                // constraints that follow.
                _scrollViewLayout.Children.Add(_productDetailImage, Constraint.Constant(0), Constraint.Constant(0));

                // The third constraint stretches the info panel to the full parent width, placed
                // 10 units below the carousel.
                _scrollViewLayout.Children.Add(productInfoPanelLayout, Constraint.Constant(0), Constraint.RelativeToView(_productDetailImage, (layout, view) => view.Bounds.Bottom + MyDevice.GetScaledSize(10)), Constraint.RelativeToParent((parent) => parent.Width));


                // If either SubTitle or SubDescription is non-empty, the sub-info panel goes
                // between the info panel and the price. If both are null or empty, the price
                // attaches directly to the info panel and no empty white panel is added.
                if (!string.IsNullOrEmpty(MyDevice.SelectedProduct.SubTitle) || !string.IsNullOrEmpty(MyDevice.SelectedProduct.SubDescription))
                {
                    _scrollViewLayout.Children.Add(productSubInfoPanelLayout, Constraint.Constant(0), Constraint.RelativeToView(productInfoPanelLayout,
                        (layout, view) => view.Bounds.Bottom + MyDevice.GetScaledSize(10)), Constraint.RelativeToParent((parent) => parent.Width));

                    // x centres the price box: the scroll layout's width (the screen width) minus
                    // the box width, halved.
                    _scrollViewLayout.Children.Add(priceLayout, Constraint.Constant((_scrollViewLayout.WidthRequest - priceLayout.WidthRequest) / 2),
                        Constraint.RelativeToView(productSubInfoPanelLayout, (layout, view) => view.Bounds.Bottom + MyDevice.GetScaledSize(10)));
                }
                else
                {
                    _scrollViewLayout.Children.Add(priceLayout, Constraint.Constant((_scrollViewLayout.WidthRequest - priceLayout.WidthRequest) / 2),
                        Constraint.RelativeToView(productInfoPanelLayout, (layout, view) => view.Bounds.Bottom + MyDevice.GetScaledSize(10)));
                }

                // The add button and the stepper share this x and y, 20 units under the price box.
                // The stepper's x uses _addToCartBorder's width, which equals its own, so the two
                // overlap exactly.
                _scrollViewLayout.Children.Add(_addToCartBorder, Constraint.Constant((_scrollViewLayout.WidthRequest - _addToCartBorder.WidthRequest) / 2), Constraint.RelativeToView(priceLayout,
                    (layout, view) => view.Bounds.Bottom + MyDevice.GetScaledSize(20)));

                _scrollViewLayout.Children.Add(CartItemLayout, Constraint.Constant((_scrollViewLayout.WidthRequest - _addToCartBorder.WidthRequest) / 2), Constraint.RelativeToView(priceLayout,
                    (layout, view) => view.Bounds.Bottom + MyDevice.GetScaledSize(20)));

                if (viewedProducts.Count > 0)
                {
                    // Hung off _addToCartBorder's bottom, which matches the stepper's bottom
                    // because both have the same top and height.
                    _scrollViewLayout.Children.Add(peopleAlsoViewedLayout, Constraint.Constant(0), Constraint.RelativeToView(_addToCartBorder,
                        (layout, view) => view.Bounds.Bottom + MyDevice.GetScaledSize(20)));
                }

                // Sets the first visibility state from the current count, because the count label
                // handler was attached only after its binding was set.
                ToggleCartLayouts();
            }
            catch (Exception e)
            {
                // Reports the exception without rethrowing. A failure partway leaves the page
                // showing the sections added before it.
                Crashes.TrackError(e);
            }
        }

        private void CountLabelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "Text") // Text was changed in cart. Update the cart product display
            {
                ToggleCartLayouts();
            }
        }

        /// <summary>
        /// A count of 0 shows the add button and hides the stepper. Any other value, for example 3,
        /// shows the stepper with its count and hides the button.
        /// </summary>
        private void ToggleCartLayouts()
        {
            if (MyDevice.SelectedProduct.ProductNumberInCart == 0)
            {
                CartItemLayout.IsVisible = false;
                _addToCartBorder.IsVisible = true;
            }
            else
            {
                CartItemLayout.IsVisible = true;
                _addToCartBorder.IsVisible = false;
            }
        }

        private void ProductDetailImagePopupOnPopupDestroyed(CustomPopup customPopup)
        {
        }

        #region Gesture Events

        /// <summary>
        /// Both add paths, this button and the stepper's add image, run the same awaited add
        /// followed by the cell restart.
        /// </summary>
        private void AddToCartBorderTapped(object sender, EventArgs eventArgs)
        {
            AddProductInCart();
        }

        /// <summary>
        /// restartCartCell runs only after AddCartProduct completes, so matching cart cells restart
        /// after the product has been added.
        /// </summary>
        private async void AddToCartImageTapped(object sender, EventArgs eventArgs)
        {
            await Cart.Instance.AddCartProduct(MyDevice.SelectedProduct);
            restartCartCell();
        }

        private async void RemoveFromCartImageTapped(object sender, EventArgs eventArgs)
        {
            // Only the last unit asks for confirmation. With 2 or more in the cart, a tap calls
            // RemoveCartProduct without asking.
            if (MyDevice.SelectedProduct.ProductNumberInCart == 1)
            {
                // Title, message and button texts come from the Cart_Remove_Confirmation alert
                // definition.
                AlertClass alert = AlertModel.GetAlert(AlertType.Cart_Remove_Confirmation);

                var deleteFromCart = await Application.Current.MainPage.DisplayAlert(alert.Title,
                        alert.Message,
                        alert.OkText,
                        alert.CancelText);

                // Cancel returns before any change, so the cart and the cells stay untouched.
                if (!deleteFromCart)
                    return;
            }
            // restartCartCell runs right after this call returns.
            Cart.Instance.RemoveCartProduct(MyDevice.SelectedProduct);

            restartCartCell();
        }

        private void ImageTapped(object sender, EventArgs eventArgs)
        {
        }

        /// <summary>
        /// Hands mMidLayout and _scrollViewLayout to the cart layout held on MyDevice. It is raised
        /// by the header's cart button.
        /// </summary>
        private void CartButtonTapped()
        {
            MyDevice.mCartLayout.ActivateOrDeactivateCart(mMidLayout, _scrollViewLayout);
        }

        private void PlusBorderTapped(object sender, EventArgs eventArgs)
        {

        }

        /// <summary>
        /// async void so the synchronous tap handler can call it. The cells restart after the add
        /// completes.
        /// </summary>
        private async void AddProductInCart()
        {
            await Cart.Instance.AddCartProduct(MyDevice.SelectedProduct);
            restartCartCell();
        }

        #endregion Gesture Events

        #region Helper Methods

        private void InitializeCartLayout()
        {
            // Left edge at ScreenWidth, so the cart layout starts just past the right edge of a
            // screen-wide page. This needs _mainRelativeLayout to exist already.
            _mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
        }

        /// <summary>
        /// Null or empty input yields an empty list without calling ImageModel. Otherwise the list
        /// comes from ImageModel.GetProductDetailImageSources.
        /// </summary>
        private List<ImageSource> PopulateImageSourceList(List<string> imagesId)
        {
            var imageSourceList = new List<ImageSource>();
            if (imagesId != null && imagesId.Count > 0)
            {
                imageSourceList = ImageModel.GetProductDetailImageSources(imagesId);
            }

            return imageSourceList;
        }

        /// <summary>
        /// Restarts every cell in CartCellNew.BuiltCells whose product matches the selected
        /// product by ProductID; cells for other products are left alone, and nothing happens if no
        /// cell matches.
        /// </summary>
        private void restartCartCell()
        {
            // Called after each add or remove made from this page.
            foreach (var cell in CartCellNew.BuiltCells)
            {
                if (cell.product.ProductID == MyDevice.SelectedProduct.ProductID)
                {
                    cell.Restart();
                }
            }
        }

        /// <summary>
        /// Detaches every handler this page attached and clears the image sources. Being async
        /// void, it returns to its caller at the 50 ms delay, and the rest runs after the delay.
        /// </summary>
        private async void Dispose()
        {
            // OnDisappearing's base call runs during this wait, before any handler is detached.
            await Task.Delay(50);
            Header.CartButtonClicked -= CartButtonTapped;
            Header.Dispose();
            _productAddImage.Source = null;
            _productRemoveImage.Source = null;

            // The add-button and plus-border recognizers are null-checked and then set to null, so
            // a second run skips these two blocks.
            if (_addToCartBorderGestureRecognizer != null)
            {
                _addToCartBorderGestureRecognizer.Tapped -= AddToCartBorderTapped;
                _addToCartBorder.GestureRecognizers.Remove(
                    _addToCartBorderGestureRecognizer);
                _addToCartBorderGestureRecognizer = null;
            }

            if (_plusBorderGestureRecognizer != null)
            {
                _plusBorderGestureRecognizer.Tapped -= PlusBorderTapped;
                _plusBorder.GestureRecognizers.Remove(
                    _plusBorderGestureRecognizer);
                _plusBorderGestureRecognizer = null;
            }

            _addProducGestureRecognizer.Tapped -= AddToCartImageTapped;
            _productAddImage.GestureRecognizers.Remove(_addProducGestureRecognizer);
            _addProducGestureRecognizer = null;

            _removeProductGestureRecognizer.Tapped -= RemoveFromCartImageTapped;
            _productRemoveImage.GestureRecognizers.Remove(_removeProductGestureRecognizer);
            _removeProductGestureRecognizer = null;

            // Removes the handler added after the binding, so later count changes no longer toggle
            // the cart layouts.
            _countLabel.PropertyChanged -= CountLabelOnPropertyChanged;

            _productDetailImage = null;

        }

        /// <summary>
        /// Cleanup is tied to the page disappearing. Its tap and count handlers are detached once
        /// the delay in Dispose ends.
        /// </summary>
        protected override void OnDisappearing()
        {
            Dispose();
            base.OnDisappearing();
        }

        #endregion Helper Methods
    }

    #endregion Views
}
