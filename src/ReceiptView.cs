/*
 * Builds a scrolling receipt page under a header and fills it in one of two ways, chosen once in
 * the constructor by whether an order was passed. For the cart, PLACE ORDER writes the cart into a
 * Parse object whose field names the stored-order path later reads back. It clears the cart and
 * spends stamp rewards only after the save succeeds. For a stored order, StatusOf, TextOf and
 * ItemsOf read fields with fallbacks, and the cancel popup may later call ReorderFromCancelled to
 * refill the cart. Both paths append rows through the same AddTitle, AddText, AddLine and
 * AddTotals helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using fenravio.Common;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.MainViews;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Microsoft.AppCenter.Crashes;
using Parse;
using Plugin.Connectivity;
using Raspberry.Common.Views;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using RelativeLayout = MR.Gestures.RelativeLayout;

namespace fenravio
{
    /// <summary>
    /// Receipt of an order. With a null order it shows the cart as a new order (items, note,
    /// delivery address, branch and totals) and PLACE ORDER saves it as an "Orders" object and
    /// empties the cart. With a stored order it shows that order with its status and offers to
    /// cancel it while it is still open.
    /// </summary>
    public class ReceiptView : IPage
    {
        public const string StatusPlaced = "Placed";
        public const string StatusCancelled = "Cancelled";
        public const string StatusDelivered = "Delivered";

        /// <summary>
        /// Null means a new order built from the cart. It is readonly, so which of the two paths a
        /// page shows is fixed for its lifetime.
        /// </summary>
        private readonly ParseObject _order;
        private RelativeLayout _mainRelativeLayout;
        private StackLayout _receiptLayout;
        private Button _placeOrderButton;
        private Button _cancelOrderButton;
        /// <summary>
        /// Set only on the new-order path, and may stay null; PlaceOrderButtonClicked reuses these
        /// so the saved address and branch match what the page showed.
        /// </summary>
        private AddressClass _address;
        private Branch _branch;

        public ReceiptView(ParseObject order)
        {
            _order = order;
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            _mainRelativeLayout = new RelativeLayout
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight,
                BackgroundColor = Color.White
            };
            mMainLayout = _mainRelativeLayout;

            mMidLayout = new RelativeLayout
            {
                Padding = 0
            };
            _mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            // The title reads CHECKOUT for the cart and RECEIPT for a stored order.
            Header = new Header(MyDevice.CategoryHeaderColor, false, true, false, _order == null ? "CHECKOUT" : "RECEIPT");
            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));

            _receiptLayout = new StackLayout
            {
                Padding = new Thickness(MyDevice.GetScaledSize(30), MyDevice.GetScaledSize(20)),
                Spacing = MyDevice.GetScaledSize(10)
            };

            // The rows must be added before the ScrollView takes _receiptLayout as its content
            // below.
            if (_order == null)
                FillNewOrder();
            else
                FillStoredOrder();

            // The scroll area is the screen height less a scaled 87 units. It is pinned to the
            // header's bottom bound, so it starts wherever the header ends.
            var scrollView = new ScrollView
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight - MyDevice.GetScaledSize(87),
                Content = _receiptLayout
            };
            mMidLayout.Children.Add(scrollView, Constraint.Constant(0),
                Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom));

            MyDevice.currentPage = this;

            Content = _mainRelativeLayout;
        }

        #region new order

        private void FillNewOrder()
        {
            var branchId = UserClassFunctions.GetUser().ActiveBranch;
            // Picks the first active address for the user's active branch; with none, _address
            // stays null and the page and saved order show "-".
            _address = AddressClassFunctions.GetAddressList(branchId).FirstOrDefault(x => x.IsActive);
            _branch = BranchHelper.GetBranch(branchId);

            AddTitle("YOUR ORDER");
            // Only products with a count above zero are listed; for example, price 2.25 and count
            // 3 give "AED 6.75".
            foreach (var product in Cart.ProductsInCart.Where(x => x.ProductNumberInCart > 0))
            {
                AddLine($"{product.Name} ({product.Quantity}) x {product.ProductNumberInCart}",
                    $"AED {product.Price * product.ProductNumberInCart:0.00}");
            }

            AddTitle("NOTE");
            AddText(string.IsNullOrWhiteSpace(Cart.Instance.Note) ? "-" : Cart.Instance.Note);

            AddTitle("DELIVERY ADDRESS");
            AddText(AddressText(_address));

            AddTitle("FROM BRANCH");
            AddText(_branch?.Name ?? "-");

            // Totals come from the cart's own running sums, not from adding up the lines shown
            // above.
            AddTotals(Cart.Instance.ProductTotalPrice, Cart.Instance.PromotionTotalDiscountPrice);

            _placeOrderButton = new Button { Text = "PLACE ORDER" };
            _placeOrderButton.Clicked += PlaceOrderButtonClicked;
            _receiptLayout.Children.Add(_placeOrderButton);
        }

        private async void PlaceOrderButtonClicked(object sender, EventArgs e)
        {
            // Checks run before anything is disabled or saved, so an offline tap or an empty cart
            // leaves the page unchanged.
            if (!CrossConnectivity.Current.IsConnected)
            {
                var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                return;
            }

            // Materialised with ToList so the clean-up loop after the save walks this fixed list
            // while RemoveCartProduct changes the cart.
            var products = Cart.ProductsInCart.Where(x => x.ProductNumberInCart > 0).ToList();
            if (products.Count == 0)
            {
                var alert = AlertModel.GetAlert(AlertType.Cart_EmptyBasket);
                await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                return;
            }

            // Disabled for the whole save so a second tap cannot create a second order; only the
            // failure path enables it again.
            _placeOrderButton.IsEnabled = false;
            MyDevice.rootPage.ShowLoading();

            var subtotal = Cart.Instance.ProductTotalPrice;
            var discount = Cart.Instance.PromotionTotalDiscountPrice;

            // The keys ProductId, Name, Quantity and Price must match those that FillStoredOrder
            // and ReorderFromCancelled read back.
            var items = new List<IDictionary<string, object>>();
            foreach (var product in products)
            {
                items.Add(new Dictionary<string, object>
                {
                    { "ProductId", product.ProductID },
                    { "Name", product.Name },
                    { "Quantity", product.ProductNumberInCart },
                    { "Price", (double)product.Price }
                });
            }

            var order = new ParseObject("Orders");
            order["User"] = ParseUser.CurrentUser;
            order["UserId"] = ParseUser.CurrentUser.ObjectId;
            order["AddressId"] = _address?.Id;
            order["Address"] = AddressText(_address);
            order["PhoneNumber"] = _address?.PhoneNumber;
            // Without a branch, -1 is stored in place of an ID.
            order["BranchId"] = _branch?.ID ?? -1;
            order["BranchName"] = _branch?.Name;
            order["Items"] = items;
            order["Note"] = Cart.Instance.Note ?? string.Empty;
            order["Subtotal"] = (double)subtotal;
            order["Discount"] = (double)discount;
            // For example, subtotal 50.00 and discount 5.00 store Total 45.00.
            order["Total"] = (double)(subtotal - discount);
            order["Status"] = StatusPlaced;

            try
            {
                await order.SaveAsync();
            }
            catch (Exception ex)
            {
                // On failure the cart, note and rewards are left as they were, so the user can tap
                // PLACE ORDER again.
                Crashes.TrackError(ex);
                MyDevice.rootPage.HideLoading();
                _placeOrderButton.IsEnabled = true;
                var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                await DisplayAlert(alert.Title, alert.Message, alert.OkText);
                return;
            }

            // The order is stored, so the cart starts again from nothing, and the stamp card
            // rewards it took are used up.
            foreach (var product in products)
            {
                // Removes at most as many matching rewards as units ordered; two units with three
                // matching rewards remove two. This must run before the while loop, because Take
                // reads ProductNumberInCart and that loop brings it to zero.
                foreach (var reward in StampRewardClassFunctions.GetStampRewards().Where(x => x.ProductId == product.ProductID).Take(product.ProductNumberInCart))
                {
                    StampRewardClassFunctions.RemoveStampReward(reward.objectId);
                }
                // Removes the product one unit at a time until its count is zero.
                while (product.ProductNumberInCart > 0)
                {
                    Cart.Instance.RemoveCartProduct(product);
                }
            }
            Cart.Instance.Note = string.Empty;
            MyDevice.mCartLayout.RefreshView();

            MyDevice.rootPage.HideLoading();
            // Awaited, so the page does not navigate away until the user dismisses the alert.
            await DisplayAlert("Thank you!", "Your order has been placed.", "OK");
            // The home page first, so that back from the order list leads home and not to this
            // emptied checkout.
            MyDevice.rootPage.LoadCategoriesPage();
            MyDevice.rootPage.LoadTrackPage();
        }

        #endregion

        #region stored order

        private void FillStoredOrder()
        {
            // Read once and reused for the status line, the reason line and the choice of cancel
            // button.
            var status = StatusOf(_order);

            AddTitle("ORDER " + _order.ObjectId);
            // CreatedAt is shifted by LocalTime.Offset before formatting; when it is null the sum
            // is null and an empty line is shown.
            AddText((_order.CreatedAt + LocalTime.Offset)?.ToString("dd MMM yyyy HH:mm") ?? "");
            AddLine("Status", status);
            if (status == StatusCancelled)
                AddLine("Reason", TextOf(_order, "CancelReason", "-"));

            AddTitle("ITEMS");
            foreach (var item in ItemsOf(_order))
            {
                // Stored numbers are converted back through Convert, so a Parse integer or double
                // is accepted; for example, Price 2.25 and Quantity 3 give "AED 6.75".
                var quantity = Convert.ToInt32(item["Quantity"]);
                var price = Convert.ToDecimal(item["Price"]);
                AddLine($"{item["Name"]} x {quantity}", $"AED {price * quantity:0.00}");
            }

            AddTitle("NOTE");
            AddText(TextOf(_order, "Note", "-"));

            AddTitle("DELIVERY ADDRESS");
            AddText(TextOf(_order, "Address", "-"));

            AddTitle("FROM BRANCH");
            AddText(TextOf(_order, "BranchName", "-"));

            AddTotals(Convert.ToDecimal(_order.Get<double>("Subtotal")), Convert.ToDecimal(_order.Get<double>("Discount")));

            // Any status other than Cancelled or Delivered, including Placed or an unknown one,
            // gets the cancel button.
            if (status != StatusCancelled && status != StatusDelivered)
            {
                _cancelOrderButton = new Button { Text = "CANCEL ORDER" };
                _cancelOrderButton.Clicked += CancelOrderButtonClicked;
                _receiptLayout.Children.Add(_cancelOrderButton);
            }
        }

        private async void CancelOrderButtonClicked(object sender, EventArgs e)
        {
            // The popup gets only the order's ObjectId; cancelling and any reorder are left to it.
            await PopupNavigation.Instance.PushAsync(new CancelOrderPopupView(_order.ObjectId));
        }

        /// <summary>
        /// Called by CancelOrderPopupView after this order was cancelled for "Adding Additional
        /// Items": its products and note go back into the cart and the shop opens with the cart
        /// shown, so the order can be placed again with more items.
        /// </summary>
        public async void ReorderFromCancelled()
        {
            try
            {
                foreach (var item in ItemsOf(_order))
                {
                    // Items whose ProductId is missing, unknown to ProductDictionary, or whose
                    // product is not in store are skipped, not treated as errors.
                    var productId = item["ProductId"] as string;
                    if (productId == null || !ProductModel.ProductDictionary.ContainsKey(productId))
                        continue;

                    var product = ProductModel.ProductDictionary[productId];
                    if (!product.IsInStore)
                        continue;

                    var quantity = Convert.ToInt32(item["Quantity"]);
                    // Counts up from the product's current cart count, so only the shortfall is
                    // added; 1 in the cart and a stored 3 make two calls. A false result stops
                    // adding that product.
                    for (var i = product.ProductNumberInCart; i < quantity; i++)
                    {
                        if (!await Cart.Instance.AddCartProduct(product))
                            break;
                    }
                }
                // Replaces any current note; an order with no note leaves the note empty.
                Cart.Instance.Note = TextOf(_order, "Note", string.Empty);
                MyDevice.mCartLayout.RefreshView();
            }
            catch (Exception ex)
            {
                // An error is tracked and the navigation below still runs, so the user lands in
                // the shop with whatever was added.
                Crashes.TrackError(ex);
            }

            MyDevice.rootPage.HideLoading();
            // Set before LoadCategoriesPage so the shop opens with the cart showing.
            MyDevice.rootPage.ShouldCartOpen = true;
            MyDevice.rootPage.LoadCategoriesPage();
        }

        #endregion

        #region helpers

        /// <summary>
        /// The status text of a stored order: "Cancelled" once OrderModel.CancelOrder has marked
        /// it (IsCancelled), otherwise its Status ("Placed" when the field is missing).
        /// </summary>
        public static string StatusOf(ParseObject order)
        {
            // IsCancelled takes precedence over whatever Status holds.
            if (order.ContainsKey("IsCancelled") && order.Get<bool>("IsCancelled"))
                return StatusCancelled;
            return TextOf(order, "Status", StatusPlaced);
        }

        /// <summary>
        /// Returns fallback when the key is missing or its text is null or whitespace.
        /// </summary>
        private static string TextOf(ParseObject order, string key, string fallback)
        {
            if (!order.ContainsKey(key))
                return fallback;
            var text = order.Get<string>(key);
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }

        private static IList<IDictionary<string, object>> ItemsOf(ParseObject order)
        {
            // A missing Items field gives an empty list, so callers loop over nothing rather than
            // failing.
            return order.ContainsKey("Items")
                ? order.Get<IList<IDictionary<string, object>>>("Items")
                : new List<IDictionary<string, object>>();
        }

        private static string AddressText(AddressClass address)
        {
            if (address == null)
                return "-";
            // Joins the non-blank parts in the order AddressLine3, AddressDescription, Address and
            // appends the note in brackets; parts A, blank and C with note N give "A, C (N)". An
            // address with every part blank gives an empty string, not "-".
            var text = string.Join(", ", new[] { address.AddressLine3, address.AddressDescription, address.Address }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrWhiteSpace(address.Note))
                text += " (" + address.Note + ")";
            return text;
        }

        private void AddTitle(string text)
        {
            _receiptLayout.Children.Add(new Label
            {
                Text = text,
                FontAttributes = FontAttributes.Bold,
                TextColor = MyDevice.CategoryHeaderColor,
                Margin = new Thickness(0, MyDevice.GetScaledSize(10), 0, 0)
            });
        }

        private void AddText(string text)
        {
            _receiptLayout.Children.Add(new Label { Text = text, TextColor = Color.FromRgb(80, 80, 80) });
        }

        private void AddLine(string left, string right)
        {
            _receiptLayout.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Label { Text = left, TextColor = Color.FromRgb(80, 80, 80), HorizontalOptions = LayoutOptions.StartAndExpand },
                    new Label { Text = right, TextColor = Color.FromRgb(80, 80, 80), HorizontalOptions = LayoutOptions.End }
                }
            });
        }

        /// <summary>
        /// The delivery fee row is always the text FREE, and the total is subtotal minus discount;
        /// 50.00 and 5.00 show Total 45.00.
        /// </summary>
        private void AddTotals(decimal subtotal, decimal discount)
        {
            AddTitle("TOTAL (AED)");
            AddLine("Subtotal", $"{subtotal:0.00}");
            AddLine("Delivery Fee", "FREE");
            AddLine("Total Discount", $"{discount:0.00}");
            AddLine("Total", $"{subtotal - discount:0.00}");
        }

        #endregion

        protected override void OnDisappearing()
        {
            // Only one of the two buttons is ever created, so each is checked for null before its
            // handler is removed.
            if (_placeOrderButton != null)
                _placeOrderButton.Clicked -= PlaceOrderButtonClicked;
            if (_cancelOrderButton != null)
                _cancelOrderButton.Clicked -= CancelOrderButtonClicked;
            Header.Dispose();
            base.OnDisappearing();
        }
    }
}
