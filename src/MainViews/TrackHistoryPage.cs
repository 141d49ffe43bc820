/*
 * Builds the order history screen and then fills it asynchronously: the constructor lays out a
 * header, a status label and a list, and LoadOrders queries the Parse "Orders" class for the
 * current user's rows. Each result is mapped into an OrderRow whose Title and Detail are bound by
 * the list's cells, while the row keeps the ParseObject so a tap can hand it to
 * MyDevice.rootPage.LoadReceiptPage. The status label is where the user sees loading, sign-in,
 * empty or failure text. OnDisappearing removes the header and list handlers and the pan events
 * registered during layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using Microsoft.AppCenter.Crashes;
using Parse;
using Raspberry.Common.Views;
using Xamarin.Forms;
using RelativeLayout = MR.Gestures.RelativeLayout;

namespace fenravio.MainViews
{
    /// <summary>
    /// Track &amp; History: the signed-in user's orders from the server, newest first, each with its
    /// date, status and total. Tapping an order opens its receipt.
    /// </summary>
    public class TrackHistoryPage : IPage
    {
        /// <summary>
        /// One row of the order list.
        /// </summary>
        public class OrderRow
        {
            /// <summary>
            /// Kept so a tap can open the receipt of the order itself rather than its display text.
            /// </summary>
            public ParseObject Order { get; set; }
            public string Title { get; set; }
            public string Detail { get; set; }
        }

        private RelativeLayout _mainRelativeLayout;
        private CustomizableListView _ordersListView;
        /// <summary>
        /// Shows the loading text first, and later the sign-in, empty, "Your orders" or
        /// connection-error text.
        /// </summary>
        private CustomizableLabel _infoLabel;

        public TrackHistoryPage()
        {
            mMenuLayout = MyDevice.mMenuLayout;
            mCartLayout = MyDevice.mCartLayout;

            InitializeLayout();
            // Runs after InitializeLayout because it writes to _infoLabel and _ordersListView;
            // being async void, the constructor returns before the query finishes.
            LoadOrders();
        }

        private void InitializeLayout()
        {
            _mainRelativeLayout = new RelativeLayout
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight,
                BackgroundColor = Color.FromRgb(248, 247, 245)
            };
            mMainLayout = _mainRelativeLayout;

            mMidLayout = new RelativeLayout
            {
                Padding = 0
            };
            _mainRelativeLayout.Children.Add(mMidLayout, Constraint.Constant(0), Constraint.Constant(0));

            Header = new Header(MyDevice.CategoryHeaderColor, true, false, true, "TRACK & HISTORY");
            Header.CartButtonClicked += CartButtonTapped;
            Header.MenuButtonClicked += MenuButtonTapped;
            mMidLayout.Children.Add(Header, Constraint.Constant(0), Constraint.Constant(0));

            _infoLabel = new CustomizableLabel
            {
                Text = "Loading your orders...",
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(60),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            // The 60-unit label sits directly under the header, and the list starts 60 scaled
            // units lower so the two don't overlap.
            mMidLayout.Children.Add(_infoLabel, Constraint.Constant(0),
                Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom));

            _ordersListView = new CustomizableListView
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight - MyDevice.GetScaledSize(147),
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    // The bindings use nameof, so renaming a row property updates the binding path
                    // with it.
                    cell.SetBinding(TextCell.TextProperty, nameof(OrderRow.Title));
                    cell.SetBinding(TextCell.DetailProperty, nameof(OrderRow.Detail));
                    return cell;
                })
            };
            _ordersListView.ItemTapped += OrdersListViewOnItemTapped;
            mMidLayout.Children.Add(_ordersListView, Constraint.Constant(0),
                Constraint.RelativeToView(Header, (parent, sibling) => sibling.Bounds.Bottom + MyDevice.GetScaledSize(60)));

            _mainRelativeLayout.Children.Add(MyDevice.mCartLayout, Constraint.Constant(MyDevice.ScreenWidth), Constraint.Constant(0));
            _mainRelativeLayout.Children.Add(MyDevice.mMenuLayout, Constraint.Constant(MyDevice.GetScaledSize(MyDevice.mMenuLayout.mMenuWidth) * -1), Constraint.Constant(0));

            MyDevice.rootPage.RegisterPanEvents(_mainRelativeLayout);

            MyDevice.currentPage = this;

            Content = _mainRelativeLayout;
        }

        /// <summary>
        /// Async void, so every failure must be caught inside; the code after the await updates the
        /// label and the list.
        /// </summary>
        private async void LoadOrders()
        {
            // With no signed-in user, no query is made and the list stays empty.
            if (ParseUser.CurrentUser == null)
            {
                _infoLabel.Text = "Please sign in to see your orders.";
                return;
            }

            try
            {
                // Fetches at most 1000 orders whose UserId is the user's objectId; the token
                // cancels after 15000 ms, and the resulting exception lands in the catch below.
                var orders = await ParseObject.GetQuery("Orders")
                    .WhereEqualTo("UserId", ParseUser.CurrentUser.ObjectId)
                    .Limit(1000)
                    .FindAsync(new CancellationTokenSource(15000).Token);

                // Sorted newest first on the device rather than in the query.
                var rows = orders
                    .OrderByDescending(x => x.CreatedAt)
                    .Select(x => new OrderRow
                    {
                        Order = x,
                        Title = "Order of " + ((x.CreatedAt + LocalTime.Offset)?.ToString("dd MMM yyyy HH:mm") ?? ""),
                        Detail = ReceiptView.StatusOf(x) + " - AED " + (x.ContainsKey("Total") ? x.Get<double>("Total") : 0).ToString("0.00")
                    })
                    .ToList();

                // An empty result still sets ItemsSource, to an empty list.
                _infoLabel.Text = rows.Count == 0 ? "You have no orders yet." : "Your orders";
                _ordersListView.ItemsSource = rows;
            }
            catch (Exception ex)
            {
                // The error is reported to App Center; the list keeps its previous ItemsSource and
                // the label shows the connection alert's message.
                Crashes.TrackError(ex);
                var alert = AlertModel.GetAlert(AlertType.Connection_Alert);
                _infoLabel.Text = alert.Message;
            }
        }

        private void OrdersListViewOnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Clearing the selection keeps the tapped row from staying highlighted.
            _ordersListView.SelectedItem = null;
            var row = e.Item as OrderRow;
            if (row == null)
                return;
            MyDevice.rootPage.LoadReceiptPage(row.Order);
        }

        private void MenuButtonTapped()
        {
            MyDevice.mMenuLayout.ActivateOrDeactivateMenu(mMidLayout, mMainLayout);
        }

        private void CartButtonTapped()
        {
            MyDevice.mCartLayout.ActivateOrDeactivateCart(mMidLayout, _mainRelativeLayout);
        }

        protected override void OnDisappearing()
        {
            Header.CartButtonClicked -= CartButtonTapped;
            Header.MenuButtonClicked -= MenuButtonTapped;
            Header.Dispose();
            // Unsubscribed without a null check because InitializeLayout always creates the list.
            _ordersListView.ItemTapped -= OrdersListViewOnItemTapped;
            MyDevice.rootPage.UnregisterPanEvents(_mainRelativeLayout);
            base.OnDisappearing();
        }
    }
}
