/*
 * Builds a fixed-height page header as an absolute layout. Its optional back, menu and cart
 * buttons, title and logo are each created only when the matching constructor argument asks for
 * them. Each button is a transparent square holding a tap recognizer, laid over an
 * input-transparent image so taps reach the square. Menu and cart taps are forwarded to the
 * MenuButtonClicked and CartButtonClicked events, while back taps go straight to the root page.
 * The cart section binds its price and count labels to the shared Cart instance, and Dispose later
 * releases what the constructor attached.
 */
using System;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;

namespace Raspberry.Common.Views
{
	public class Header : AbsoluteLayout, IDisposable
	{
		private CachedImage _backImage;
		private Image _menuImage;
		private Image _cartImage;
		private Image _logoImage;
		private AbsoluteLayout _backButton;
		private AbsoluteLayout _menuButton;
		private AbsoluteLayout _cartButton;
		private CustomizableLabel _titleLabel;

		private TapGestureRecognizer _backButtonGestureRecognizer;
		private TapGestureRecognizer _menuButtonGestureRecognizer;
		private TapGestureRecognizer _cartButtonGestureRecognizer;

		private CustomizableLabel _priceLabel;
		private CustomizableLabel _aedLabel;
		private Image _verticalLine;
		private Label _productCountLabel;

		public event Action MenuButtonClicked;
		public event Action CartButtonClicked;

		/// <summary>
		/// Set while FlashCartButton runs, so a call made during a flash is ignored instead of
		/// starting a second fade loop.
		/// </summary>
		private bool _isCartFlashing;
		/// <summary>
		/// Length in milliseconds of each single fade, either out or in.
		/// </summary>
		private readonly uint _cartFadeInTimer = 500;
		/// <summary>
		/// Millisecond budget for one flash; each loop pass spends two fades of _cartFadeInTimer
		/// from it.
		/// </summary>
		private readonly int _cartFlashTimer = 3500;

		/// <summary>
		/// A default new Color() marks a colour as not given: backButtonColor then falls back to
		/// gray, while titleColor is passed on unchanged. Every size and offset goes through
		/// MyDevice.GetScaledSize, and heightRequest also sets the side of each button square.
		/// </summary>
		public Header(Color backgroundColor, bool isMenuEnabled = false, bool isBackButtonEnabled = false, bool isCartEnabled = false,
			string title = "", string logoSource = "", Color titleColor = new Color(), MyDevice.FontTypes titleFontType = MyDevice.FontTypes.MyriadProRegular,
			double titleFontSize = 24, TextAlignment titleHorizontalTextAlignment = TextAlignment.Center, Color backButtonColor = new Color(), double heightRequest = 87)
		{
			WidthRequest = MyDevice.ScreenWidth;
			HeightRequest = MyDevice.GetScaledSize(heightRequest);
			BackgroundColor = backgroundColor;

			#region BackButton

			if (isBackButtonEnabled)
			{
				// Compares against the default struct value, which stands for no colour passed by
				// the caller.
				if (Equals(backButtonColor, new Color()))
					backButtonColor = Color.Gray;
				// TintTransformation takes 0–255 channel values while Color holds 0–1 doubles.
				// Each channel is therefore multiplied by 255 and truncated by the cast, so a
				// component of 0.5 becomes 127.
				_backImage = new CachedImage()
				{
					WidthRequest = MyDevice.GetScaledSize(19),
					HeightRequest = MyDevice.GetScaledSize(41),
					CacheDuration = TimeSpan.FromDays(30),
					Aspect = Aspect.AspectFit,
					Source = "BackButton_Grey.png",
					Transformations =
					{
						new TintTransformation((int)(backButtonColor.R*255),
							(int)(backButtonColor.G*255),
							(int)(backButtonColor.B*255),
							(int)(backButtonColor.A*255))
						{
							EnableSolidColor = true
						}
					},
					InputTransparent = true
				};

				// The tap target is a square of the full header height, larger than the arrow, so
				// the whole left corner responds to taps.
				_backButton = new AbsoluteLayout()
				{
					WidthRequest = MyDevice.GetScaledSize(heightRequest),
					HeightRequest = MyDevice.GetScaledSize(heightRequest),
					BackgroundColor = Color.Transparent
				};

				_backButtonGestureRecognizer = new TapGestureRecognizer();
				_backButtonGestureRecognizer.Tapped += BackButtonGestureRecognizerOnTapped;
				_backButton.GestureRecognizers.Add(_backButtonGestureRecognizer);

				// The image is added before the square so the transparent square lies above it.
				// The image is centred vertically at half the difference between the scaled square
				// height and the scaled arrow height.
				Children.Add(_backImage, new Point(MyDevice.GetScaledSize(20), (_backButton.HeightRequest - _backImage.HeightRequest)/2));
				Children.Add(_backButton, new Point(0, 0));
			}

			#endregion

			#region MenuButton
			if (isMenuEnabled)
			{
				_menuImage = new Image()
				{
					WidthRequest = MyDevice.GetScaledSize(36),
					HeightRequest = MyDevice.GetScaledSize(37),
					Source = "CategoriesPage_MenuIcon.png",
					InputTransparent = true
				};

				_menuButton = new AbsoluteLayout()
				{
					WidthRequest = MyDevice.GetScaledSize(heightRequest),
					HeightRequest = MyDevice.GetScaledSize(heightRequest),
					BackgroundColor = Color.Transparent
				};

				_menuButtonGestureRecognizer = new TapGestureRecognizer();
				_menuButtonGestureRecognizer.Tapped += MenuButtonGestureRecognizerOnTapped;
				_menuButton.GestureRecognizers.Add(_menuButtonGestureRecognizer);

				Children.Add(_menuImage, new Point(MyDevice.GetScaledSize(20), (_menuButton.HeightRequest - _menuImage.HeightRequest)/2));
				// The menu square starts 10 scaled units from the left edge, while its icon sits
				// at 20 scaled units.
				Children.Add(_menuButton, new Point(MyDevice.GetScaledSize(10), 0));
			}
			#endregion


			#region CartButton
			if (isCartEnabled)
			{
				_cartImage = new Image()
				{
					WidthRequest = MyDevice.GetScaledSize(71),
					HeightRequest = MyDevice.GetScaledSize(57),
					Source = "ProductsPage_BasketIcon.png",
					InputTransparent = true
				};

				_cartButton = new AbsoluteLayout()
				{
					WidthRequest = MyDevice.GetScaledSize(heightRequest),
					HeightRequest = MyDevice.GetScaledSize(heightRequest),
					BackgroundColor = Color.Transparent
				};


				// BindingContext is the shared Cart instance, so the binding set further down
				// resolves its path on that object.
				_priceLabel = new CustomizableLabel()
				{
					TextColor = MyDevice.HeaderPriceColor,
					FontSize = MyDevice.GetScaledSize(24),
					HorizontalTextAlignment = TextAlignment.End,
					WidthRequest = MyDevice.GetScaledSize(130),
					FontType = MyDevice.FontTypes.MyriadProBold,
					BindingContext = Cart.Instance,
					InputTransparent = true
				};


				_aedLabel = new CustomizableLabel()
				{
					TextColor = MyDevice.HeaderPriceColor,
					FontSize = MyDevice.GetScaledSize(14),
					HorizontalTextAlignment = TextAlignment.End,
					WidthRequest = MyDevice.GetScaledSize(130),
					FontType = MyDevice.FontTypes.MyriadProBold,
					Text = "AED",
					InputTransparent = true
				};

				_verticalLine = new Image()
				{
					WidthRequest = MyDevice.GetScaledSize(1),
					HeightRequest = MyDevice.GetScaledSize(63),
					Source = "CategoriesPage_VerticalLine.png",
					InputTransparent = true
				};

				_productCountLabel = new Label()
				{
					TextColor = Color.White,
					FontSize = MyDevice.FontSizeMicro,
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Center,
					WidthRequest = MyDevice.GetScaledSize(37),
					HeightRequest = MyDevice.GetScaledSize(27),
					BindingContext = Cart.Instance,
					InputTransparent = true
				};

				_cartButtonGestureRecognizer = new TapGestureRecognizer();
				_cartButtonGestureRecognizer.Tapped += CartButtonGestureRecognizerOnTapped;
				_cartButton.GestureRecognizers.Add(_cartButtonGestureRecognizer);

				// Both labels bind the same ProductTotalPrice path and differ only in converter.
				// Price and item count therefore refresh together whenever Cart.Instance reports
				// that property changed.
				_priceLabel.SetBinding(Label.TextProperty, "ProductTotalPrice", BindingMode.Default, new Cart.TotalPriceConverter());
				_productCountLabel.SetBinding(Label.TextProperty, "ProductTotalPrice", BindingMode.Default, new Cart.TotalProductConverter());


				// Positions are measured from the right edge. The cart icon ends 30 scaled units
				// before the right edge and the divider sits 14 units left of the icon. The price
				// and AED labels start 164 units (14 + 150) left of the icon and are stacked 27
				// units apart (29 − 2).
				var cartImageXPosition = (WidthRequest - _cartImage.WidthRequest - MyDevice.GetScaledSize(30));
				var cartImageYPosition = ((_cartButton.HeightRequest - _cartImage.HeightRequest)/2);
				Children.Add(_cartImage, new Point(cartImageXPosition, cartImageYPosition));
				Children.Add(_cartButton, new Point(WidthRequest - _cartButton.WidthRequest - MyDevice.GetScaledSize(10), 0));
				Children.Add(_verticalLine, new Point(cartImageXPosition - MyDevice.GetScaledSize(14), (cartImageYPosition - MyDevice.GetScaledSize(5))));
				Children.Add(_priceLabel, new Point(cartImageXPosition - MyDevice.GetScaledSize(14) - MyDevice.GetScaledSize(150), (cartImageYPosition + MyDevice.GetScaledSize(2))));
				Children.Add(_aedLabel, new Point(cartImageXPosition - MyDevice.GetScaledSize(14) - MyDevice.GetScaledSize(150), (cartImageYPosition + MyDevice.GetScaledSize(29))));
				// The count badge is pinned to the icon's bottom-right corner by subtracting its
				// own 37 × 27 size from the icon's far corner.
				Children.Add(_productCountLabel, new Point(cartImageXPosition + _cartImage.WidthRequest - MyDevice.GetScaledSize(37), (cartImageYPosition + _cartImage.HeightRequest - MyDevice.GetScaledSize(27))));
			}
			#endregion

			#region HeaderTitle

			if (!string.IsNullOrEmpty(title))
			{
				// _titleLabel is reassigned below, so after construction the field refers to the
				// second, transparent label.
				_titleLabel = new CustomizableLabel()
				{
					WidthRequest = MyDevice.GetScaledSize(390),
					HeightRequest = HeightRequest,
					HorizontalTextAlignment = titleHorizontalTextAlignment,
					VerticalTextAlignment = TextAlignment.Center,
					TextColor = titleColor,
					FontSize = MyDevice.GetScaledFontSize(titleFontSize),
					FontType = titleFontType,
					Text = title,
					LineBreakMode = LineBreakMode.TailTruncation,
					InputTransparent = true
				};
				// The title shows centred in the header, in the given colour and alignment.
				Children.Add(_titleLabel, new Point((WidthRequest - _titleLabel.WidthRequest) / 2, 0));
				// A second, transparent label covers the title full width, left aligned, offset by
				// 80 scaled units; it draws nothing and lets taps through.
				_titleLabel = new CustomizableLabel()
				{
					WidthRequest = WidthRequest,
					HeightRequest = HeightRequest,
					HorizontalTextAlignment = TextAlignment.Start,
					VerticalTextAlignment = TextAlignment.Center,
					TextColor = Color.Transparent,
					FontSize = MyDevice.GetScaledFontSize(titleFontSize),
					FontType = titleFontType,
					Text = title,
					LineBreakMode = LineBreakMode.TailTruncation,
					InputTransparent = true
				};
				Children.Add(_titleLabel, new Point(MyDevice.GetScaledSize(80), 0));
			}


			// The logo is centred on both axes of the header.
			if (!string.IsNullOrEmpty(logoSource))
			{
				_logoImage = new Image()
				{
					WidthRequest = MyDevice.GetScaledSize(216),
					HeightRequest = MyDevice.GetScaledSize(51),
					Source = logoSource,
					InputTransparent = true
				};
				Children.Add(_logoImage, new Point((WidthRequest - _logoImage.WidthRequest)/2,
					(HeightRequest - _logoImage.HeightRequest)/2));
			}

			#endregion
		}

		/// <summary>
		/// The teardown runs inside a callback handed to rootPage.DoAfterTime with 50, not at once.
		/// Each image field is set only when its section was built, so the image fields decide
		/// which recognizers and bindings get released.
		/// </summary>
		public void Dispose()
		{
			MyDevice.rootPage.DoAfterTime(50,()=>
			{
				if (_backImage != null)
				{
					_backButtonGestureRecognizer.Tapped -= BackButtonGestureRecognizerOnTapped;
					_backButton.GestureRecognizers.Remove(_backButtonGestureRecognizer);
					_backButtonGestureRecognizer = null;
					_backImage.Source = null;
				}
				if (_menuImage != null)
				{
					_menuButtonGestureRecognizer.Tapped -= MenuButtonGestureRecognizerOnTapped;
					_menuButton.GestureRecognizers.Remove(_menuButtonGestureRecognizer);
					_menuButtonGestureRecognizer = null;
					_menuImage.Source = null;
				}
				// The cart section also owns the two bound labels, whose Text bindings to
				// Cart.Instance are removed along with the recognizer.
				if (_cartImage != null)
				{
					_cartButtonGestureRecognizer.Tapped -= CartButtonGestureRecognizerOnTapped;
					_cartButton.GestureRecognizers.Remove(_cartButtonGestureRecognizer);
					_cartButtonGestureRecognizer = null;

					_priceLabel.RemoveBinding(Label.TextProperty);
					_productCountLabel.RemoveBinding(Label.TextProperty);

					_cartImage.Source = null;
					_verticalLine.Source = null;
				}
				if (_logoImage != null)
				{
					_logoImage.Source = null;
				}
			});
		}

		/// <summary>
		/// This method is async void, so callers cannot await it. Any exception is caught and
		/// passed to Crashes.TrackError rather than escaping.
		/// </summary>
		public async void FlashCartButton()
		{
			try
			{
				if (!_isCartFlashing)
				{
					_isCartFlashing = true;
					// The header colour shift starts only when ViewExtensions reports none
					// running. It is not awaited, so it proceeds alongside the icon fades.
					if(!ViewExtensions.isShiftColorToWorking)
					ViewExtensions.ShiftColorTo(this, MyDevice.ProductHeaderColor, MyDevice.ProductHeaderAnimationColor,
						color =>
						{
							BackgroundColor = color;
						}, 1000, Easing.SpringIn, 2);

					// Each pass subtracts two fades from the counter. Starting at 3500 with 500 ms
					// fades, the counter reads 3500, 2500, 1500 and 500 at the check, giving four
					// fade-out/fade-in cycles, and -500 then ends the loop. A header without a
					// cart icon skips the loop entirely.
					var flashTimer = _cartFlashTimer;
					while (_cartImage != null && flashTimer >= 0)
					{
						flashTimer -= (int) _cartFadeInTimer;
						// The icon field is tested before each fade as well as at the loop
						// condition.
						if (_cartImage != null)
							await _cartImage.FadeTo(0, _cartFadeInTimer, Easing.Linear);
						flashTimer -= (int) _cartFadeInTimer;
						if (_cartImage != null)
							await _cartImage.FadeTo(1, _cartFadeInTimer, Easing.Linear);
					}
					// The flag is cleared only after the loop, so a new flash can start once this
					// one has finished.
					_isCartFlashing = false;
				}
			}
			catch (Exception e)
			{
				Crashes.TrackError(e);
			}
		}

		private void BackButtonGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
		{
			// Back is handled inside the header by calling the root page directly rather than
			// raising an event.
			MyDevice.rootPage.GoBack(false);
		}
		private void MenuButtonGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
		{
			// The null check skips raising the event when nothing is subscribed, which would
			// otherwise throw.
			if (MenuButtonClicked != null)
				MenuButtonClicked();
		}

		private void CartButtonGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
		{
			// Fires only when something is subscribed, and only in headers built with the cart
			// enabled, since the recognizer exists only then.
			if (CartButtonClicked != null)
				CartButtonClicked();
		}
	}
}
