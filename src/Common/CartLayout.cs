/*
 * Builds a cart panel that slides in from the side: a header with the signed-in user's first name,
 * a list bound to Cart.ProductsInCart, an order-note row, and a bottom block showing subtotal,
 * delivery, discount, total and a checkout button. Opening and closing move this panel and a
 * companion page layout together by one shared X offset. That happens either as a timed animation
 * in ActivateOrDeactivateCart or step by step from pan gestures in PanCart. Both paths share
 * offsetX, IsCartOpen, bIsAnimationWorking and lastLayout. While the cart is open, a translucent
 * button covers the companion layout so that a tap on the page closes the cart. Three price labels
 * get their text only in RefreshView, so they change only when it is called.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using XLabs.Forms.Controls;
using System.Threading.Tasks;
using fenravio.Common.Utilities;
using fenravio.Common.Objects;
using System.Collections.Generic;
using fenravio.Common.ViewCells;
using Rg.Plugins.Popup.Services;
using fenravio.Models.Local;
using fenravio.Common.CustomRenderers;
using fenravio.Common.PopupViews;
using fenravio.Models.Remote;
using FFImageLoading.Forms;
using FFImageLoading.Transformations;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Parse;

namespace fenravio.Common {
	public class CartLayout : RelativeLayout {

		/// <summary>
		/// Width in design units. Positions and size requests pass it through
		/// MyDevice.GetScaledSize, so at a scale factor of 1 the open offset is -552.
		/// </summary>
		public readonly double mCartWidth = 552;
		Label mUserNameLabel;
		public ListView mCartListView;

		CustomizableLabel mSubtotalPriceLabel;
		ExtendedButton mCheckoutButton;
		CustomizableLabel mCheckoutLabel;
		CustomizableLabel mCheckoutPriceLabel;
		CustomizableLabel mTotalLabel;
		/// <summary>
		/// Set at the start of ActivateOrDeactivateCart and cleared when the companion layout's
		/// translation completes; DeactivateInstant checks it to abort both running translations.
		/// </summary>
		public bool bIsAnimationWorking;
		/// <summary>
		/// ActivateOrDeactivateCart flips this at its end to choose the next direction, so
		/// ClosePanCart and OpenPanCart preset it to force the direction they want.
		/// </summary>
		public bool IsCartOpen = false;
		public bool IsCartMoving = false;

		/// <summary>
		/// Full-screen tap catcher placed over the companion layout while the cart is open. Its
		/// Clicked handler is attached only when it is added and detached only when it is removed,
		/// so the handler is never subscribed twice.
		/// </summary>
		Button InputBlockerForSwipeCart;
		/// <summary>
		/// Horizontal translation shared by this panel and the companion layout: 0 when closed,
		/// minus the scaled cart width when fully open.
		/// </summary>
		double offsetX;
		readonly double _topLayoutHeightRequest = MyDevice.GetScaledSize(35);
		readonly double _bottomLayoutHeightRequest;
		double _listViewHeightRequest;
		CustomizableLabel _totalDiscountPriceLabel;

		public CartLayout() {

			_bottomLayoutHeightRequest = MyDevice.GetScaledSize(270);

			if (App.IsIPhoneXOrLatest) {
				// The list gets the screen height left after the bottom block, the header and a
				// reserve of 166 scaled units on iPhone X-class devices or 96 otherwise. For
				// example, with a screen height of 1000 and a scale factor of 1: 1000 - 270 - 35 -
				// 96 = 599.
				_listViewHeightRequest = MyDevice.ScreenHeight - _bottomLayoutHeightRequest - _topLayoutHeightRequest - MyDevice.GetScaledSize(166);
			} else {
				_listViewHeightRequest = MyDevice.ScreenHeight - _bottomLayoutHeightRequest - _topLayoutHeightRequest - MyDevice.GetScaledSize(96);
			}

			WidthRequest = MyDevice.GetScaledSize(mCartWidth);
			HeightRequest = MyDevice.ScreenHeight;
			BackgroundColor = Color.White;
			Padding = 0;
			Margin = new Thickness(0, -6, 0, 0);

			offsetX = 0d;

			// Twenty scaled units larger than the screen in each direction. The animated open path
			// places it at (-10, -10), so it overhangs every edge by 10; the pan path places it at
			// (0, 0).
			InputBlockerForSwipeCart = new Button {
				WidthRequest = MyDevice.ScreenWidth + MyDevice.GetScaledSize(20),
				HeightRequest = MyDevice.ScreenHeight + MyDevice.GetScaledSize(20),
				BackgroundColor = Color.FromRgba(0, 0, 0, 70),
				BorderColor = Color.FromRgba(0, 0, 0, 70),
				BorderWidth = 0,
				CornerRadius = 0
			};

			mUserNameLabel = new CustomizableLabel {
				TextColor = Color.FromRgb(152, 152, 152),
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26),
				WidthRequest = MyDevice.GetScaledSize(190),
				HeightRequest = MyDevice.GetScaledSize(70),
				FontType = MyDevice.FontTypes.MyriadProBold
			};

			// Text that follows the user's name. The name label is right-aligned and placed
			// immediately to its left, so the two read as one phrase.
			var mBasketCartLabel = new CustomizableLabel {
				TextColor = Color.FromRgb(67, 67, 65),
				Text = "'s Basket (AED)",
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26),
				WidthRequest = MyDevice.GetScaledSize(250),
				HeightRequest = MyDevice.GetScaledSize(70),
				FontType = MyDevice.FontTypes.MyriadProBold
			};

			// TintTransformation takes 0–255 integers while Xamarin.Forms colour components run
			// from 0 to 1, hence each component is multiplied by 255. EnableSolidColor fills the
			// whole icon with that colour.
			var mCartProfilePicImage = new CachedImage {
				WidthRequest = MyDevice.GetScaledSize(33),
				HeightRequest = MyDevice.GetScaledSize(37),
				CacheDuration = TimeSpan.FromDays(30),
				Source = "CartPage_ProfilePic.png",
				Transformations = {
							new TintTransformation((int)(MyDevice.CartLayoutProfileIconColor.R * 255),
												   (int)(MyDevice.CartLayoutProfileIconColor.G * 255),
												   (int)(MyDevice.CartLayoutProfileIconColor.B * 255),
												   (int)(MyDevice.CartLayoutProfileIconColor.A * 255)) {
								EnableSolidColor = true
							}
						}
			};

			var mHorizontalSeperator = new BoxView {
				HeightRequest = 1,
				WidthRequest = mCartWidth,
				Color = Color.FromRgb(189, 186, 186)
			};

			// RowHeight is fixed because HasUnevenRows is false. Rows are CartCellNew instances
			// built from the cart's product collection.
			mCartListView = new ListView {
				RowHeight = (int)MyDevice.GetScaledSize(150),
				BackgroundColor = Color.Transparent,
				ItemTemplate = new DataTemplate(typeof(CartCellNew)),
				HasUnevenRows = false,
				ItemsSource = Cart.ProductsInCart,
				SeparatorVisibility = SeparatorVisibility.None
			};

			mCartListView.ItemTapped += (sender, e) => {
				mCartListView.SelectedItem = null; // de-select the row
			};
			mCartListView.ItemSelected += (sender, e) => {
				mCartListView.SelectedItem = null; // de-select the row
			};

			var mAddNoteImage = new Image {
				WidthRequest = MyDevice.GetScaledSize(496),
				HeightRequest = MyDevice.GetScaledSize(46),
				Source = "Note.png",
				Aspect = Aspect.Fill
			};

			// Shows Cart.Instance.Note through OrderNoteConverter. The transparent button created
			// below sits at the same origin and size as the note image so that it receives the
			// taps for this row.
			var mAddNoteLabel = new CustomizableLabel {
				TextColor = MyDevice.CartAddNoteTextColor,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.FontSizeSmall,
				WidthRequest = MyDevice.GetScaledSize(438),
				HeightRequest = MyDevice.GetScaledSize(46),
				BindingContext = Cart.Instance,
				FontType = MyDevice.FontTypes.MyriadProRegular
			};
			mAddNoteLabel.SetBinding(Label.TextProperty, "Note", converter: new Cart.OrderNoteConverter());

			var mAddNoteButton = new Button {
				WidthRequest = MyDevice.GetScaledSize(496),
				HeightRequest = MyDevice.GetScaledSize(46),
				BackgroundColor = Color.Transparent
			};
			// Opens the note popup; the image and label underneath have no tap handling of their
			// own.
			mAddNoteButton.Clicked += OnOrderNoteButtonClicked;

			var mBottomLayout = new RelativeLayout {
				BackgroundColor = MyDevice.CartBottomLayoutBackgroundColor,
				WidthRequest = MyDevice.GetScaledSize(mCartWidth),
				HeightRequest = _bottomLayoutHeightRequest
			};

			var mSubtotalLabel = new CustomizableLabel {
				Text = "Subtotal",
				TextColor = MyDevice.CartBottomLayoutTextColor,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26.16),
				WidthRequest = MyDevice.GetScaledSize(140),
				HeightRequest = MyDevice.GetScaledSize(30),
				FontType = MyDevice.FontTypes.MyriadProRegular
			};


			// The initial text is replaced by RefreshView at the end of the constructor, before
			// the panel is shown.
			mSubtotalPriceLabel = new CustomizableLabel {
				Text = "1055,85",
				TextColor = MyDevice.CartBottomLayoutTextColor,
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26.16),
				WidthRequest = MyDevice.GetScaledSize(130),
				HeightRequest = MyDevice.GetScaledSize(30),
				FontType = MyDevice.FontTypes.MyriadProRegular
			};

			var mDeliveryFeeLabel = new CustomizableLabel {
				Text = "Delivery Fee",
				TextColor = MyDevice.CartBottomLayoutTextColor,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26.16),
				WidthRequest = MyDevice.GetScaledSize(213),
				HeightRequest = MyDevice.GetScaledSize(30),
				FontType = MyDevice.FontTypes.MyriadProRegular
			};

			var mDeliveryFeePriceLabel = new CustomizableLabel {
				Text = "FREE",
				TextColor = MyDevice.CartBottomLayoutTextColor,
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26.16),
				WidthRequest = MyDevice.GetScaledSize(130),
				HeightRequest = MyDevice.GetScaledSize(30),
				FontType = MyDevice.FontTypes.MyriadProRegular
			};

			var mTotalTextLabel = new CustomizableLabel {
				Text = "Total",
				TextColor = MyDevice.CartBottomLayoutTextColor,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26.16),
				WidthRequest = MyDevice.GetScaledSize(213),
				HeightRequest = MyDevice.GetScaledSize(30),
				FontType = MyDevice.FontTypes.MyriadProBold
			};

			mTotalLabel = new CustomizableLabel {
				Text = "0",
				TextColor = MyDevice.CartBottomLayoutTextColor,
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26.16),
				WidthRequest = MyDevice.GetScaledSize(130),
				HeightRequest = MyDevice.GetScaledSize(30),
				FontType = MyDevice.FontTypes.MyriadProRegular
			};

			// Carries no text. The caption and the price come from the two InputTransparent labels
			// laid over it, so taps on them fall through to this button.
			mCheckoutButton = new ExtendedButton {
				Text = "",
				TextColor = Color.White,
				HorizontalContentAlignment = TextAlignment.Center,
				VerticalContentAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(27),
				WidthRequest = MyDevice.GetScaledSize(485),
				HeightRequest = MyDevice.GetScaledSize(65),
				BackgroundColor = MyDevice.CheckoutButtonColor
			};

			mCheckoutLabel = new CustomizableLabel {
				WidthRequest = MyDevice.GetScaledSize(250),
				HeightRequest = MyDevice.GetScaledSize(65),
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				TextColor = Color.White,
				FontSize = MyDevice.GetScaledFontSize(27),
				FontType = MyDevice.FontTypes.MyriadProSemibold,
				Text = "CHECKOUT NOW",
				InputTransparent = true
			};

			mCheckoutPriceLabel = new CustomizableLabel {
				WidthRequest = MyDevice.GetScaledSize(175),
				HeightRequest = MyDevice.GetScaledSize(65),
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				TextColor = Color.White,
				FontSize = MyDevice.GetScaledFontSize(26),
				FontType = MyDevice.FontTypes.MyriadProBold,
				InputTransparent = true
			};

			// Checkout runs asynchronously and disables this button while its alerts and
			// navigation are awaited.
			mCheckoutButton.Clicked += Checkout;

			var TotalDiscountLabel = new CustomizableLabel {
				Text = "Total Discount",
				TextColor = MyDevice.CartBottomLayoutTextColor,
				HorizontalTextAlignment = TextAlignment.Start,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26.16),
				WidthRequest = MyDevice.GetScaledSize(213),
				HeightRequest = MyDevice.GetScaledSize(30),
				FontType = MyDevice.FontTypes.MyriadProRegular
			};

			_totalDiscountPriceLabel = new CustomizableLabel {
				TextColor = MyDevice.CartBottomLayoutTextColor,
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				FontSize = MyDevice.GetScaledFontSize(26.16),
				WidthRequest = MyDevice.GetScaledSize(130),
				HeightRequest = MyDevice.GetScaledSize(30),
				FontType = MyDevice.FontTypes.MyriadProRegular,
				BindingContext = Cart.Instance
			};
			// Formats the discount with a leading minus sign; for example, 12.5 shows as "-
			// 12.50".
			_totalDiscountPriceLabel.SetBinding(Label.TextProperty, "PromotionTotalDiscountPrice", stringFormat: "- {0:0.00}");

			// The header is laid out right to left. The icon sits at cart width minus 43.5, the
			// basket label starts 268 units left of the icon (its width of 250 leaves an 18-unit
			// gap), and the name label starts 190 units further left, which equals its width, so
			// the name ends where the basket text begins.
			this.Children.Add(mCartProfilePicImage,
				Constraint.Constant(MyDevice.GetScaledSize(mCartWidth - 43.5)),
				Constraint.Constant(MyDevice.GetScaledSize(18.5)));
			this.Children.Add(mBasketCartLabel,
							  Constraint.RelativeToView(mCartProfilePicImage, (parent, sibling) => {
								  return sibling.Bounds.Left - MyDevice.GetScaledSize(268);
							  }),
							  Constraint.Constant(0));
			this.Children.Add(mUserNameLabel,
							  Constraint.RelativeToView(mBasketCartLabel, (parent, sibling) => {
								  return sibling.Bounds.Left - MyDevice.GetScaledSize(190);
							  }),
							  Constraint.Constant(0));
			this.Children.Add(mHorizontalSeperator,
							  Constraint.Constant(MyDevice.GetScaledSize(20)),
							  Constraint.RelativeToView(mUserNameLabel, (parent, sibling) => {
								  return sibling.Bounds.Bottom;
							  }));

			// The list is 550 scaled units wide and uses the fixed height computed in the
			// constructor, starting directly under the separator.
			this.Children.Add(mCartListView,
							  Constraint.Constant(MyDevice.GetScaledSize(0)),
							  Constraint.RelativeToView(mHorizontalSeperator, (parent, sibling) => {
								  return sibling.Bounds.Bottom;
							  }),
							  Constraint.Constant(MyDevice.GetScaledSize(550)),
								Constraint.Constant(_listViewHeightRequest));

			// The note row starts 20 units below the list's bottom edge. The label is inset 62
			// units into the image; the tap button shares the image's origin.
			this.Children.Add(mAddNoteImage,
							  Constraint.Constant(MyDevice.GetScaledSize(31)),
							  Constraint.RelativeToView(mCartListView, (parent, sibling) => {
								  return sibling.Bounds.Bottom + MyDevice.GetScaledSize(20);
							  }));
			this.Children.Add(mAddNoteLabel,
							  Constraint.RelativeToView(mAddNoteImage, (parent, sibling) => {
								  return sibling.Bounds.Left + MyDevice.GetScaledSize(62);
							  }),
							  Constraint.RelativeToView(mAddNoteImage, (parent, sibling) => {
								  return sibling.Bounds.Top;
							  }));
			this.Children.Add(mAddNoteButton,
							  Constraint.RelativeToView(mAddNoteImage, (layout, view) => {
								  return view.Bounds.Left;
							  }),
							  Constraint.RelativeToView(mAddNoteImage, (layout, view) => {
								  return view.Bounds.Top;
							  }));

			// The bottom block is anchored to this layout's own bottom edge: 300 scaled units
			// above it on iPhone X-class devices, 250 otherwise.
			this.Children.Add(mBottomLayout,
							  Constraint.Constant(0),
							  Constraint.RelativeToView(this, (parent, sibling) => {
								  if (App.IsIPhoneXOrLatest) {
									  return sibling.Bounds.Bottom - MyDevice.GetScaledSize(300);
								  } else {
									  return sibling.Bounds.Bottom - MyDevice.GetScaledSize(250);
								  }
							  }));
			// The summary rows stack in two columns. Each row sits 7 units below the previous one,
			// the total row sits 10 units below, and the checkout button sits 15 units below the
			// total.
			mBottomLayout.Children.Add(mSubtotalLabel,
									   Constraint.Constant(MyDevice.GetScaledSize(55)),
									   Constraint.Constant(MyDevice.GetScaledSize(20)));
			// The price column starts at 552 - 179 = 373 design units and is 130 wide, so it ends
			// at 503, leaving 49 units to the right edge.
			mBottomLayout.Children.Add(mSubtotalPriceLabel,
									   Constraint.Constant(MyDevice.GetScaledSize(mCartWidth - 179)),
									   Constraint.Constant(MyDevice.GetScaledSize(20)));
			mBottomLayout.Children.Add(mDeliveryFeeLabel,
									   Constraint.RelativeToView(mSubtotalLabel, (parent, sibling) => {
										   return sibling.Bounds.Left;
									   }),
									   Constraint.RelativeToView(mSubtotalLabel, (parent, sibling) => {
										   return sibling.Bounds.Bottom + MyDevice.GetScaledSize(7);
									   }));
			mBottomLayout.Children.Add(mDeliveryFeePriceLabel,
									   Constraint.RelativeToView(mSubtotalPriceLabel, (parent, sibling) => {
										   return sibling.Bounds.Left;
									   }),
									   Constraint.RelativeToView(mSubtotalPriceLabel, (parent, sibling) => {
										   return sibling.Bounds.Bottom + MyDevice.GetScaledSize(7);
									   }));

			mBottomLayout.Children.Add(TotalDiscountLabel,
									   Constraint.RelativeToView(mDeliveryFeeLabel, (parent, sibling) => {
										   return sibling.Bounds.Left;
									   }),
									   Constraint.RelativeToView(mDeliveryFeeLabel, (parent, sibling) => {
										   return sibling.Bounds.Bottom + MyDevice.GetScaledSize(7);
									   }));
			mBottomLayout.Children.Add(_totalDiscountPriceLabel,
									   Constraint.RelativeToView(mDeliveryFeePriceLabel, (parent, sibling) => {
										   return sibling.Bounds.Left;
									   }),
									   Constraint.RelativeToView(mDeliveryFeePriceLabel, (parent, sibling) => {
										   return sibling.Bounds.Bottom + MyDevice.GetScaledSize(7);
									   }));

			mBottomLayout.Children.Add(mTotalTextLabel,
									   Constraint.RelativeToView(TotalDiscountLabel, (parent, sibling) => {
										   return sibling.Bounds.Left;
									   }),
									   Constraint.RelativeToView(TotalDiscountLabel, (parent, sibling) => {
										   return sibling.Bounds.Bottom + MyDevice.GetScaledSize(10);
									   }));
			mBottomLayout.Children.Add(mTotalLabel,
									   Constraint.RelativeToView(_totalDiscountPriceLabel, (parent, sibling) => {
										   return sibling.Bounds.Left;
									   }),
									   Constraint.RelativeToView(_totalDiscountPriceLabel, (parent, sibling) => {
										   return sibling.Bounds.Bottom + MyDevice.GetScaledSize(10);
									   }));

			// The button starts 20 units left of the label column (55 - 20 = 35) and is 485 wide,
			// ending at 520, so the checkout caption at 55 sits inside it.
			mBottomLayout.Children.Add(mCheckoutButton,
									   Constraint.RelativeToView(mTotalTextLabel, (parent, sibling) => {
										   return sibling.Bounds.Left - MyDevice.GetScaledSize(20);
									   }),
									   Constraint.RelativeToView(mTotalTextLabel, (parent, sibling) => {
										   return sibling.Bounds.Bottom + MyDevice.GetScaledSize(15);
									   }));
			mBottomLayout.Children.Add(mCheckoutLabel,
									   Constraint.RelativeToView(mTotalTextLabel, (parent, sibling) => {
										   return sibling.Bounds.Left;
									   }),
									   Constraint.RelativeToView(mTotalTextLabel, (parent, sibling) => {
										   return sibling.Bounds.Bottom + MyDevice.GetScaledSize(15);
									   }));
			// The price label starts 17 units after the caption's right edge: 55 + 250 + 17 = 322.
			// Its width of 175 makes it end at 497.
			mBottomLayout.Children.Add(mCheckoutPriceLabel,
									   Constraint.RelativeToView(mCheckoutLabel, (parent, sibling) => {
										   return sibling.Bounds.Right + MyDevice.GetScaledSize(17);
									   }),
									   Constraint.RelativeToView(mTotalTextLabel, (parent, sibling) => {
										   return sibling.Bounds.Bottom + MyDevice.GetScaledSize(15);
									   }));

			// Replaces the static dictionary on CartCellNew with a new empty one that compares
			// keys ordinally, every time a CartLayout is constructed.
			CartCellNew.deleteIsOpenDictionary = new Dictionary<string, bool>(StringComparer.Ordinal);
			// Fills the name label and all price labels from the current user and cart before
			// first display.
			SetUser();
			RefreshView();
		}

		async void OnOrderNoteButtonClicked(object sender, EventArgs e) {
			var orderNotePage = new OrderNotePopupView();
			// Only the push is awaited; this handler does not wait for the popup to close.
			await PopupNavigation.Instance.PushAsync(orderNotePage);
		}

		/// <summary>
		/// The checks run in a fixed order: connectivity, empty basket, signed-in user, active
		/// delivery address, then Cart.IsCheckoutAllowed. Only when all of them pass does the
		/// receipt page open. The offline return happens before the button is disabled; every later
		/// path reaches the re-enable at the end.
		/// </summary>
		async void Checkout(object sender, EventArgs e) {
			if (!Plugin.Connectivity.CrossConnectivity.Current.IsConnected) {
				var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
				await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);
				return;
			}
			mCheckoutButton.IsEnabled = false;
			var branchId = UserClassFunctions.GetUser().ActiveBranch;
			// The active address is looked up from the signed-in user's active branch before any
			// of the branch checks run. The first address flagged IsActive is used, or null if
			// none is.
			var activeAddress = AddressClassFunctions.GetAddressList(branchId).FirstOrDefault(x => x.IsActive == true);
			// A product total of exactly zero is treated as an empty basket.
			if (Cart.Instance.ProductTotalPrice == decimal.Zero) {
				var alert = AlertModel.GetAlert(AlertType.Cart_EmptyBasket);
				await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);
			} else if (ParseUser.CurrentUser == null) {
				var alert = AlertModel.GetAlert(AlertType.Cart_NeedLogin);

				await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);
				// If the browse page's carousel is still moving, waiting one second lets it settle
				// before the cart slides shut.
				if (MyDevice.currentPage is MainViews.BrowseCategoriesPage) {
					if ((MyDevice.currentPage as MainViews.BrowseCategoriesPage)._categoryListViewHeaderAbsoluteLayout.carouselIsMoving) {
						await Task.Delay(1000);
					}
				}
				// ResetPosition toggles the cart according to IsCartOpen, so here it slides the
				// open panel closed before navigation starts.
				ResetPosition();
				MyDevice.rootPage.GoToLoginPage();
			} else if (activeAddress == null) {
				// With no active address there is nothing to report, so the literal string "null"
				// is sent for each field.
				Analytics.TrackEvent("Initiated_Checkout", new Dictionary<string, string> {
								{ "Area", "null"},
								{ "Building", "null"},
								{ "Branch", "null"}
							});

				var alert = AlertModel.GetAlert(AlertType.Cart_MissingAddress);
				await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);
				if (MyDevice.currentPage is MainViews.BrowseCategoriesPage) {
					if ((MyDevice.currentPage as MainViews.BrowseCategoriesPage)._categoryListViewHeaderAbsoluteLayout.carouselIsMoving) {
						await Task.Delay(1000);
					}
				}
				ResetPosition();
				MyDevice.rootPage.LoadSettingsPage();
			} else {
				// Returns an alert to show when checkout must be refused, or null when it may
				// proceed.
				var alert = await Cart.IsCheckoutAllowed();
				if (alert != null) {
					await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);
				} else {
					// Counts units rather than rows; for example, two of one product and three of
					// another gives 5.
					var itemCount = 0;
					foreach (var product in Cart.ProductsInCart) {
						itemCount += product.ProductNumberInCart;
					}
					DependencyService.Get<IAnalytics>().LogFabricStartCheckout(Cart.Instance.ProductTotalPrice, "AED", itemCount);
					DependencyService.Get<IAnalytics>().LogFireBase("Initiated_Checkout", new Dictionary<string, object> { });
					Analytics.TrackEvent("Initiated_Checkout", new Dictionary<string, string> {
						{ "Area", activeAddress.Address},
						{ "Building", activeAddress.AddressDescription },
						{ "Branch", activeAddress.BranchId.ToString() }
					});
					// The same carousel wait and cart close as in the other paths precede opening
					// the receipt page.
					if (MyDevice.currentPage is MainViews.BrowseCategoriesPage) {
						if ((MyDevice.currentPage as MainViews.BrowseCategoriesPage)._categoryListViewHeaderAbsoluteLayout.carouselIsMoving) {
							await Task.Delay(1000);
						}
					}
					ResetPosition();
					MyDevice.rootPage.LoadReceiptPage(null);
				}
			}
			mCheckoutButton.IsEnabled = true;
		}

		/// <summary>
		/// Derives the labels from the cart's product total and promotion discount. For example, a
		/// total of 100 with a discount of 12.5 gives a subtotal of "100.00", a discount of
		/// "12.50", a total of "87.50" and a checkout price of "AED 87.50".
		/// </summary>
		public void RefreshView() {
			mSubtotalPriceLabel.Text = string.Format("{0:0.00}", Cart.Instance.ProductTotalPrice);
			_totalDiscountPriceLabel.Text = string.Format("{0:0.00}", Cart.Instance.PromotionTotalDiscountPrice);
			mCheckoutPriceLabel.Text = string.Format("AED {0:0.00}", Cart.Instance.ProductTotalPrice - Cart.Instance.PromotionTotalDiscountPrice);
			mTotalLabel.Text = string.Format("{0:0.00}", Cart.Instance.ProductTotalPrice - Cart.Instance.PromotionTotalDiscountPrice);
		}

		/// <summary>
		/// Walks every cell CartCellNew has recorded in its static BuiltCells collection and
		/// refreshes each cell's price and quantity text.
		/// </summary>
		public void UpdateCartCellLabels() {
			foreach (var cell in CartCellNew.BuiltCells) {
				cell.UpdatePriceLabel();
				cell.UpdateNumberLabel();
			}
		}

		public void SetUser() {
			// Shows an empty name when no user is signed in.
			mUserNameLabel.Text = (ParseUser.CurrentUser != null) ? ParseUser.CurrentUser.Get<string>("FirstName") : "";
		}

		/// <summary>
		/// Snaps the cart closed without animation. Any running translation on both layouts is
		/// aborted first, so that a finishing animation does not move them back. The companion
		/// layout is the one stored in lastLayout by the last open or pan.
		/// </summary>
		public void DeactivateInstant() {
			if (bIsAnimationWorking) {
				lastLayout.AbortAnimation("TranslateTo");
				this.AbortAnimation("TranslateTo");
				bIsAnimationWorking = false;
			}
			if (IsCartOpen) {
				IsCartOpen = false;
				offsetX = 0;

				// Only the X of these rectangles is used; both layouts return to zero translation.
				var mainDestination = new Rectangle(new Point(0, 0), new Size(this.Bounds.Width, this.Bounds.Height));
				var otherDestination = new Rectangle(new Point(0, 0), new Size(lastLayout.Bounds.Width, lastLayout.Bounds.Height));
				if (lastLayout.Children.Contains(InputBlockerForSwipeCart)) {
					InputBlockerForSwipeCart.Clicked -= OnSwipeClicked;
					lastLayout.Children.Remove(InputBlockerForSwipeCart);
				}
				this.TranslationX = mainDestination.X;
				lastLayout.TranslationX = otherDestination.X;
			}
		}

		RelativeLayout lastLayout;

		/// <summary>
		/// Toggles the cart with a timed linear slide of both layouts. Nothing happens while the
		/// side menu is animating. IsCartOpen flips immediately rather than when the slide ends, so
		/// a call during the slide reverses the direction. Only the companion layout's completion
		/// clears the animation and moving flags.
		/// </summary>
		public void ActivateOrDeactivateCart(RelativeLayout otherLayout, RelativeLayout mainLayout) {

			if (MyDevice.mMenuLayout.bIsAnimationWorking) {
				return;
			}

			lastLayout = otherLayout;

			bIsAnimationWorking = true;

			Rectangle mainDestination;
			Rectangle otherDestination;
			if (!IsCartOpen) {
				// The page left last released the rows' images; the rows show them again.
				foreach (CartCellNew cell in mCartListView.TemplatedItems) {
					cell.Restart();
				}

				// Opening shifts both layouts left by the full scaled cart width; for example, at
				// a scale factor of 1 both move to X = -552.
				offsetX = -MyDevice.GetScaledSize(mCartWidth);

				mainDestination = new Rectangle(new Point(MyDevice.GetScaledSize(-mCartWidth), 0), new Size(this.Bounds.Width, this.Bounds.Height));
				otherDestination = new Rectangle(new Point(MyDevice.GetScaledSize(-mCartWidth), 0), new Size(otherLayout.Bounds.Width, otherLayout.Bounds.Height));

				// The blocker is added only if it is absent, which keeps the Clicked subscription
				// single.
				if (!otherLayout.Children.Contains(InputBlockerForSwipeCart)) {
					otherLayout.Children.Add(InputBlockerForSwipeCart,
							   Constraint.Constant(MyDevice.GetScaledSize(-10)),
							   Constraint.Constant(MyDevice.GetScaledSize(-10)));
					InputBlockerForSwipeCart.Clicked += OnSwipeClicked;
				}

			} else {

				offsetX = 0;

				mainDestination = new Rectangle(new Point(0, 0), new Size(this.Bounds.Width, this.Bounds.Height));
				otherDestination = new Rectangle(new Point(0, 0), new Size(otherLayout.Bounds.Width, otherLayout.Bounds.Height));

				if (otherLayout.Children.Contains(InputBlockerForSwipeCart)) {
					InputBlockerForSwipeCart.Clicked -= OnSwipeClicked;
					otherLayout.Children.Remove(InputBlockerForSwipeCart);
				}
			}

			this.TranslateTo(mainDestination.X, mainDestination.Y, MyDevice.AnimationTimer, Easing.Linear);

			otherLayout.TranslateTo(otherDestination.X, otherDestination.Y, MyDevice.AnimationTimer, Easing.Linear)
				.ContinueWith(antecendent => {
					bIsAnimationWorking = false;
					IsCartMoving = false;
				});



			IsCartOpen = !IsCartOpen;
			// Clears the root page's request flag once a toggle has started.
			MyDevice.rootPage.ShouldCartOpen = false;

		}

		public void ResetPosition() {
			// The current page's mMidLayout serves as the companion layout that slides with the
			// cart.
			ActivateOrDeactivateCart(MyDevice.currentPage.mMidLayout, MyDevice.currentPage.mMainLayout);
		}

		public void OnSwipeClicked(object sender, EventArgs e) {
			ResetPosition();
		}

		public void ClosePanCart(RelativeLayout otherLayout, MR.Gestures.RelativeLayout mainLayout) {
			// Presetting IsCartOpen to true makes the toggle close the cart, whatever its previous
			// state.
			IsCartOpen = true;
			ActivateOrDeactivateCart(otherLayout, mainLayout);
		}

		public void OpenPanCart(RelativeLayout otherLayout, MR.Gestures.RelativeLayout mainLayout) {
			// Presetting IsCartOpen to false makes the toggle open the cart.
			IsCartOpen = false;
			ActivateOrDeactivateCart(otherLayout, mainLayout);
		}

		/// <summary>
		/// Follows a pan by adding each horizontal step to offsetX and moving both layouts there
		/// within 1 ms. Pans are ignored while the menu moves or when the vertical component
		/// exceeds 2 units. Clamping happens on the call after the offset overshoots. For example,
		/// at scale 1 with offsetX at -540 and a left step of -20, the layouts show -560, and the
		/// next left call clamps them to -552 and marks the cart open.
		/// </summary>
		public void PanCart(RelativeLayout otherLayout, RelativeLayout mainLayout, Point point, string direction) {
			if ((MyDevice.mMenuLayout.IsMenuMoving) || (Math.Abs(point.Y) > 2)) {
				return;
			}
			lastLayout = otherLayout;
			IsCartMoving = true;

			if (direction == "left") {
				// Past the open limit: clamp to the limit, end the move, mark the cart open, and
				// remove the blocker along with its handler.
				if (offsetX < -MyDevice.GetScaledSize(mCartWidth)) {
					offsetX = -MyDevice.GetScaledSize(mCartWidth);
					IsCartMoving = false;
					IsCartOpen = true;
					if (otherLayout.Children.Contains(InputBlockerForSwipeCart)) {
						InputBlockerForSwipeCart.Clicked -= OnSwipeClicked;
						otherLayout.Children.Remove(InputBlockerForSwipeCart);
					}
				} else if (offsetX > -MyDevice.GetScaledSize(mCartWidth)) {
					// Short of the open limit: keep following the finger and make sure the blocker
					// covers the companion layout at (0, 0).
					offsetX += point.X;
					if (!otherLayout.Children.Contains(InputBlockerForSwipeCart)) {
						otherLayout.Children.Add(InputBlockerForSwipeCart,
								   Constraint.Constant(MyDevice.GetScaledSize(0)),
								   Constraint.Constant(0));
						InputBlockerForSwipeCart.Clicked += OnSwipeClicked;
					}
				} else {
					IsCartMoving = false;
					IsCartOpen = true;
				}
			} else if (direction == "right") {
				// Past the closed position: clamp to 0, end the move, mark the cart closed, and
				// remove the blocker.
				if (offsetX > 0) {
					offsetX = 0;
					IsCartMoving = false;
					IsCartOpen = false;
					if (otherLayout.Children.Contains(InputBlockerForSwipeCart)) {
						InputBlockerForSwipeCart.Clicked -= OnSwipeClicked;
						otherLayout.Children.Remove(InputBlockerForSwipeCart);
					}
				} else if (offsetX < 0) {
					offsetX += point.X;
				} else {
					IsCartMoving = false;
					IsCartOpen = false;
					if (otherLayout.Children.Contains(InputBlockerForSwipeCart)) {
						InputBlockerForSwipeCart.Clicked -= OnSwipeClicked;
						otherLayout.Children.Remove(InputBlockerForSwipeCart);
					}
				}
			}

			// Both layouts receive the same offset, so the panel and the page stay edge to edge.
			var mainDestination = new Rectangle(new Point(offsetX, 0), new Size(this.Bounds.Width, this.Bounds.Height));
			var otherDestination = new Rectangle(new Point(offsetX, 0), new Size(otherLayout.Bounds.Width, otherLayout.Bounds.Height));


			otherLayout.TranslateTo(otherDestination.X, otherDestination.Y, 1, Easing.Linear);
			this.TranslateTo(mainDestination.X, mainDestination.Y, 1, Easing.Linear)
				.ContinueWith(antecendent => bIsAnimationWorking = false);

		}
	}
}
