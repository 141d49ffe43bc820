/*
 * Exercises the cart, checkout, order history, reminders and cancellation as a signed-up user with
 * an active address. StartSignedIn runs the sign-up and address flow once per test process and
 * keeps the resulting server and phone folders as templates. Every test then gets its own copy of
 * those folders in a new temp folder, with the shop open all week. Edit rewrites a server class
 * file in place, which is how tests change opening hours, branch state or stored orders. Do wraps
 * TestApp.Do so that stamp-card notices never block a command sequence. Cart state is static and
 * outlives a start, so Restart and Dispose reset it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
	/// <summary>
	/// Cart, checkout and orders (issue 7), driven as a signed-in user with an active address at
	/// Harbour View Tower (Marina Branch, minimum order AED 30). Seed prices: Bananas 6.25 and
	/// Red Apples 8.50, both 20% off in the running promotion.
	/// </summary>
	public class OrdersTests : IDisposable
	{
		/// <summary>
		/// Paths of the folders left after the first sign-up. They stay null until StartSignedIn
		/// first runs and are then shared by every later call in the process.
		/// </summary>
		static string templateData, templateStorage;

		/// <summary>
		/// Starts the app signed in with an active address: the first call signs up and adds the
		/// address through the app and keeps both folders; every call starts on a copy of them,
		/// with the shop open all day.
		/// </summary>
		static string StartSignedIn()
		{
			// Only the first call pays for the full sign-up and address flow; later calls start
			// straight from the saved folders.
			if (templateData == null)
			{
				TestApp.Start();
				Do("tap Sign Up", "pick 2 Mr", "type 3 Omar", "type 4 Haddad", "type 6 501234567",
					"type 7 omar@example.com", "type 8 1234", "type 10 1234", "tap 15", "tap Next", "tap OK",
					"tap City", "tap Dubai", "tap Neighbourhood", "tap Marina", "tap Building Name",
					"tap Harbour View Tower", "tap Branch", "type 7 1204", "tap Confirm", "tap OK");
				Assert.Contains("BrowseCategoriesPage", Phone.Phone.Screen);
				templateData = TestApp.Data;
				templateStorage = TestApp.Storage;
			}
			// A new GUID-named root per call keeps each test's copies apart from other tests and
			// from the templates. It also avoids File.Copy throwing on a target that already
			// exists.
			var root = Path.Combine(Path.GetTempPath(), "fenravio-tests", Guid.NewGuid().ToString("N"));
			TestApp.Data = Copy(templateData, Path.Combine(root, "parse"));
			TestApp.Storage = Copy(templateStorage, Path.Combine(root, "phone"));
			// Hours of 00:00 to 24:00 on all seven days mean no checkout is refused as store
			// closed unless a test sets its own hours.
			SetHours(Enumerable.Range(0, 7).Select(d => new { DayofWeek = d, Open = "00:00", Close = "24:00" }));
			return Restart();
		}

		/// <summary>
		/// Starts again on the same folders. The products and the cart's note live on in this
		/// process, unlike on a phone, so they are dropped first.
		/// </summary>
		static string Restart()
		{
			// Clearing these makes the restarted app rebuild its cart from what the phone saved,
			// rather than from objects still held in memory.
			ProductModel.ProductDictionary = new Dictionary<string, Product>();
			Cart.Instance.Note = "";
			return TestApp.Start(false);
		}

		/// <summary>The next test, of any class, starts without this one's cart.</summary>
		public void Dispose()
		{
			ProductModel.ProductDictionary = new Dictionary<string, Product>();
			Cart.Instance.Note = "";
		}

		static string Copy(string from, string to)
		{
			// Walks every subfolder and recreates each file's relative path under the target
			// before copying the file.
			foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
			{
				var target = Path.Combine(to, Path.GetRelativePath(from, file));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			return to;
		}

		static void Edit(string className, Action<JArray> edit)
		{
			// Reads the whole class, lets the caller change its rows, then writes the array back
			// as that class's JSON file.
			var rows = TestApp.Stored(className);
			edit(rows);
			File.WriteAllText(Path.Combine(TestApp.Data, className + ".json"), rows.ToString());
		}

		static void SetHours(object hours) =>
			Edit("Settings", rows => rows[0]["ActiveHours"] = JsonConvert.SerializeObject(hours));

		/// <summary>
		/// TestApp.Do that closes the stamp card notice a stamp product shows when it goes into
		/// the cart.
		/// </summary>
		static string Do(params string[] commands)
		{
			var screen = "";
			foreach (var command in commands)
			{
				screen = TestApp.Do(command);
				// The check runs after every command, because any add of a stamp product can raise
				// the notice.
				if (screen.Contains("popup StampCardAvailablePopUpPage"))
					screen = TestApp.Do("tap Okay Great");
			}
			return screen;
		}

		static string Dialog(string screen) =>
			screen.Contains("== dialog ==") ? screen.Substring(screen.IndexOf("== dialog ==")) : "";

		/// <summary>Bananas from the product cell, two Red Apples from the detail page.</summary>
		static void FillCart()
		{
			// tap OK closes a notice shown on entering the category. "A d d" adds the first apple
			// on the detail page and ProductDetailAdd.png raises it to two.
			Do("tap fruits", "tap OK", "tap ADD TO CART", "tap Red Apples", "tap A d d", "tap ProductDetailAdd.png");
		}

		static JObject StoreOrder(string id, string createdAt, string note = "")
		{
			var order = new JObject
			{
				["objectId"] = id, ["createdAt"] = createdAt, ["updatedAt"] = createdAt,
				["UserId"] = (string)TestApp.Stored("_User")[0]["objectId"],
				["Items"] = new JArray(new JObject { ["ProductId"] = "prd02", ["Name"] = "Bananas", ["Quantity"] = 3, ["Price"] = 6.25 }),
				["Note"] = note, ["Address"] = "1204, Harbour View Tower, Marina", ["BranchId"] = 1, ["BranchName"] = "Marina Branch",
				["Subtotal"] = 18.75, ["Discount"] = 3.75, ["Total"] = 15.0, ["Status"] = "Placed"
			};
			Edit("Orders", rows => rows.Add(order));
			return order;
		}

		[Fact]
		public void CartShowsCountsAndTotalsWithTheDiscountAndSurvivesARestart()
		{
			StartSignedIn();
			FillCart();
			var screen = Do("tap BasketIcon");
			Assert.Contains("BasketIcon.png 3", screen);
			Assert.Contains("Label: AED 17.00", screen); // apples' line: 2 x 8.50
			Assert.Contains("Image: prd02.jpg\n  Label: Bananas", screen); // added on the page left before
			// 6.25 + 17.00 = 23.25, 20% of that is 4.65, and 23.25 - 4.65 = 18.60.
			var totals = "Label: Subtotal\nLabel: 23.25\nLabel: Delivery Fee\nLabel: FREE\nLabel: Total Discount\nLabel: 4.65\nLabel: Total\nLabel: 18.60";
			Assert.Contains(totals, screen);

			// After Restart, the same totals must come back from what the phone stored.
			Restart();
			screen = Do("tap BasketIcon");
			Assert.Contains(totals, screen);
			Assert.Contains("CHECKOUT NOW AED 18.60", screen);

			// The cart's minus: one apple goes; the last banana asks first.
			screen = Do("tap 14", "tap 11", "tap Remove");
			// Only the text after the basket heading is searched, so a Bananas label elsewhere on
			// the page cannot affect the check.
			Assert.DoesNotContain("Bananas", screen.Substring(screen.IndexOf("Basket (AED)")));
			// With one apple left, the subtotal is 8.50 and 20% of it is 1.70.
			Assert.Contains("Label: Subtotal\nLabel: 8.50\nLabel: Delivery Fee\nLabel: FREE\nLabel: Total Discount\nLabel: 1.70", screen);
			Assert.Equal(1, Cart.ProductsInCart.Single().ProductNumberInCart);
		}

		[Fact]
		public void OrderNoteIsWrittenInThePopupAndShownInTheCart()
		{
			StartSignedIn();
			var screen = Do("tap BasketIcon", "tap Add a note");
			Assert.Contains("popup OrderNotePopupView", screen);
			screen = Do("type 1 Please ring twice", "tap Save");
			Assert.DoesNotContain("OrderNotePopupView", screen);
			Assert.Contains("Button: Note.png Please ring twice", screen);
			Assert.Equal("Please ring twice", Cart.Instance.Note);
		}

		[Fact]
		public void CheckoutRefusesWithTheRightAlertInItsOrder()
		{
			StartSignedIn();
			// The checks run in a fixed order: empty basket, minimum order, store hours, branch
			// open flag, address, then sign-in. Each stage is set up to pass before the next one
			// is tested.
			Assert.Contains("Empty Basket", Dialog(Do("tap BasketIcon", "tap CHECKOUT NOW")));
			Do("tap OK", "tap BasketIcon", "tap fruits", "tap OK", "tap ADD TO CART", "back", "tap BasketIcon");

			// Bananas alone cost 5.00 after the 20% discount, and 30 - 5.00 = 25.00, so the
			// shortfall is measured on the discounted total.
			Assert.Contains("add AED 25.00 more", Dialog(Do("tap CHECKOUT NOW")));
			Do("tap OK");

			// Open only on a day that is neither today nor yesterday in Dubai.
			var day = ((int)MyDevice.DubaiDateTimeNow.DayOfWeek + 2) % 7;
			SetHours(new[] { new { DayofWeek = day, Open = "08:00", Close = "23:00" } });
			Assert.Contains("Store Closed", Dialog(Do("tap CHECKOUT NOW")));
			Do("tap OK");
			SetHours(Enumerable.Range(0, 7).Select(d => new { DayofWeek = d, Open = "00:00", Close = "24:00" }));

			Edit("Branches", rows =>
			{
				rows[0]["isStoreOpen"] = false;
				// A later updatedAt makes the server row newer than the phone's copy, so the
				// closed flag is picked up at checkout.
				rows[0]["updatedAt"] = DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
			});
			Assert.Contains("Branch Closed", Dialog(Do("tap CHECKOUT NOW")));
			Do("tap OK");
			// None of the refused checkouts wrote an order.
			Assert.Empty(TestApp.Stored("Orders"));

			// Clearing the active flag in the phone's local database makes the address check fail
			// while every earlier check passes.
			MyDevice.db.Execute("UPDATE AddressTable SET IsActive = 0");
			Assert.Contains("Address Needed", Dialog(Do("tap CHECKOUT NOW")));
			Assert.Contains("== SettingsPage ==", Do("tap OK"));

			// Logging out and skipping the login leaves a signed-out user with a cart, which
			// reaches the last check.
			Do("tap MenuIcon", "tap LOG OUT", "tap SKIP", "tap BasketIcon");
			Assert.Contains("Sign In", Dialog(Do("tap CHECKOUT NOW")));
			Assert.Contains("== LoginPage ==", Do("tap OK"));
		}

		[Fact]
		public void CheckoutShowsTheReceiptAndPlacingStoresTheOrderAndEmptiesTheCart()
		{
			StartSignedIn();
			FillCart();
			// The two taps on 10 raise the apples from two to four.
			Do("tap BasketIcon", "tap 10", "tap 10", "tap Add a note", "type 1 Ring twice", "tap Save");
			var screen = Do("tap CHECKOUT NOW");
			Assert.Contains("== ReceiptView ==", screen);
			// 4 x 8.50 = 34.00. With 6.25 for the bananas the subtotal is 40.25; 20% off is 8.05,
			// leaving 32.20.
			Assert.Contains("Label: Red Apples (1 kg) x 4\nLabel: AED 34.00", screen);
			Assert.Contains("Label: Ring twice", screen);
			Assert.Contains("Label: 1204, Harbour View Tower, Marina", screen);
			Assert.Contains("Label: Marina Branch", screen);
			Assert.Contains("Label: Subtotal\nLabel: 40.25\nLabel: Delivery Fee\nLabel: FREE\nLabel: Total Discount\nLabel: 8.05\nLabel: Total\nLabel: 32.20", screen);

			// The reminder token is kept before the order is placed, so its cancellation can be
			// checked afterwards.
			var reminder = Cart.CartNotificationToken;
			Do("tap PLACE ORDER", "tap OK");
			Assert.True(reminder.IsCancellationRequested);
			var order = (JObject)TestApp.Stored("Orders").Single();
			Assert.Equal((string)TestApp.Stored("_User")[0]["objectId"], (string)order["UserId"]);
			Assert.Equal(1, (int)order["BranchId"]);
			Assert.Equal("Ring twice", (string)order["Note"]);
			// Items keep the order in which they were added: bananas first, then apples.
			Assert.Equal(new[] { "prd02:1", "prd01:4" }, order["Items"].Select(i => i["ProductId"] + ":" + i["Quantity"]));
			// Values are rounded to two places before comparing, so floating-point noise in the
			// stored doubles does not fail the check.
			Assert.Equal(new[] { 40.25, 8.05, 32.2 }, new[] { "Subtotal", "Discount", "Total" }.Select(k => Math.Round((double)order[k], 2)));
			Assert.Equal("Placed", (string)order["Status"]);

			Assert.Empty(Cart.ProductsInCart);
			// The cart is emptied in the phone's database as well as in memory.
			Assert.Equal(0, MyDevice.db.ExecuteScalar<int>("SELECT COUNT(*) FROM Products WHERE ProductNumberInCart > 0"));
			Assert.Equal("", Cart.Instance.Note);
		}

		[Fact]
		public void PromotionPricesAreRoundedToTheFilsSoRowsTotalsAndTheOrderAgree()
		{
			StartSignedIn();
			var screen = Do("tap drinks", "tap ADD TO CART", "tap Orange Juice", "tap A d d", "tap ProductDetailAdd.png",
				"back", "tap Water", "tap ADD TO CART", "tap BasketIcon");
			// 10% off: Apple Juice 8.25 -> 7.43, Orange Juice 9.75 -> 8.78 (x 2); Mineral Water 9.50.
			var totals = "Label: Subtotal\nLabel: 38.75\nLabel: Delivery Fee\nLabel: FREE\nLabel: Total Discount\nLabel: 4.26\nLabel: Total\nLabel: 34.49";
			Assert.Contains(totals, screen);
			Assert.Contains(totals, Do("tap CHECKOUT NOW"));
			Do("tap PLACE ORDER", "tap OK");
			var order = TestApp.Stored("Orders").Single();
			// The values are compared exactly, without rounding, because the stored figures must
			// already be whole fils.
			Assert.Equal(new[] { 38.75, 4.26, 34.49 }, new[] { "Subtotal", "Discount", "Total" }.Select(k => (double)order[k]));
		}

		[Fact]
		public void TrackAndHistoryListsTheOrdersNewestFirstAndOpensAReceipt()
		{
			StartSignedIn();
			StoreOrder("orderOld", "2026-01-05T10:00:00.000Z", "old one");
			StoreOrder("orderNew", "2026-02-04T21:30:00.000Z", "new one");
			var screen = Do("tap MenuIcon", "tap Track & History");
			Assert.Contains("== TrackHistoryPage ==", screen);
			// Stored times are UTC and shown at UTC+4, so 21:30 becomes 01:30 on the next day. The
			// later order is listed first.
			Assert.True(screen.IndexOf("Order of 05 Feb 2026 01:30") < screen.IndexOf("Order of 05 Jan 2026 14:00"), screen); // Dubai time
			Assert.Contains("Placed - AED 15.00", screen);

			// Tapping by the label's start opens the older order's receipt.
			screen = Do("tap Order of 05 Jan 2026");
			Assert.Contains("== ReceiptView ==", screen);
			Assert.Contains("ORDER orderOld", screen);
			Assert.Contains("Label: old one", screen);
		}

		[Fact]
		public void CartReminderStartsWithTheFirstProductAndStopsWhenTheCartEmptiesIsOrderedOrAtLogOut()
		{
			StartSignedIn();
			// No reminder exists before the first product goes into the cart.
			Assert.Null(Cart.CartNotificationToken);
			Do("tap fruits", "tap OK", "tap ADD TO CART");
			var reminder = Cart.CartNotificationToken;
			Assert.False(reminder.IsCancellationRequested);

			// Removing the last product cancels the token and clears it from Cart.
			Do("back", "tap BasketIcon", "tap -", "tap Remove");
			Assert.True(reminder.IsCancellationRequested);
			Assert.Null(Cart.CartNotificationToken);

			// A cart left at log-out: nobody remains to remind.
			Do("tap BasketIcon", "tap fruits", "tap OK", "tap ADD TO CART");
			reminder = Cart.CartNotificationToken;
			Do("back", "tap MenuIcon", "tap LOG OUT");
			Assert.True(reminder.IsCancellationRequested);
		}

		[Fact]
		public void CancellingAnOrderStoresTheReasonOrPutsItsItemsBackInTheCart()
		{
			StartSignedIn();
			StoreOrder("orderA", "2026-01-05T10:00:00.000Z");
			StoreOrder("orderB", "2026-01-06T10:00:00.000Z");
			StoreOrder("orderC", "2026-01-07T10:00:00.000Z", "extra bag");
			// Local helper that reads the CancelReason of one stored order by its objectId.
			string Reason(string id) => (string)TestApp.Stored("Orders").Single(o => (string)o["objectId"] == id)["CancelReason"];

			// With the reason Other, the typed text is stored as the reason.
			Do("tap MenuIcon", "tap Track & History", "tap Order of 05 Jan 2026", "tap CANCEL ORDER", "pick 1 Other", "type 2 Wrong address");
			var screen = Do("tap Send");
			Assert.Equal("Wrong address", Reason("orderA"));
			Assert.Contains("== TrackHistoryPage ==", screen);
			Assert.Contains("Cancelled - AED 15.00", screen);

			// Other with no text stores the fallback value CancelledByUser.
			Do("tap Order of 06 Jan 2026", "tap CANCEL ORDER", "pick 1 Other", "tap Send");
			Assert.Equal("CancelledByUser", Reason("orderB"));

			// This reason also marks the order cancelled and puts its items and note back into the
			// cart on the home page. Three bananas at the discounted 5.00 give AED 15.00.
			screen = Do("tap Order of 07 Jan 2026", "tap CANCEL ORDER", "pick 1 Adding Additional Items", "tap Send");
			Assert.Equal("Adding Additional Items", Reason("orderC"));
			Assert.True((bool)TestApp.Stored("Orders").Single(o => (string)o["objectId"] == "orderC")["IsCancelled"]);
			Assert.Contains("== BrowseCategoriesPage ==", screen);
			Assert.Equal("Bananas:3", string.Join(",", Cart.ProductsInCart.Select(p => p.Name + ":" + p.ProductNumberInCart)));
			Assert.Equal("extra bag", Cart.Instance.Note);
			Assert.Contains("CHECKOUT NOW AED 15.00", screen);
		}
	}
}
