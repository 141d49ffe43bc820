/*
 * Checks how server promotions change product prices, the promotion list and the promotion pages.
 * Tests use either the seeded promotions or StartWithPromotions, which rewrites the Promotion
 * class file and then starts a second phone so that its first sync reads the changed list. Prices
 * are read through Discounted and the active list through MyDevice.PromotionList. Each promotion
 * row carries its type as a PromotionType string and its products as a PromotionVariables JSON
 * string.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using fenravio.Common.Utilities;
using fenravio.Common.Objects;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
	public class PromotionsTests
	{
		/// <summary>
		/// Starts once to seed the server, changes its promotions, then starts a fresh phone on
		/// them (the first sync reads them all).
		/// </summary>
		static void StartWithPromotions(Action<JArray> change)
		{
			// The first start creates the seeded server data that is edited next.
			TestApp.Start();
			var file = Path.Combine(TestApp.Data, "Promotion.json");
			JArray promotions;
			// DateParseHandling.None keeps date strings exactly as written, instead of Json.NET
			// turning them into DateTime values that could be written back in another format.
			using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(file))) { DateParseHandling = DateParseHandling.None })
				promotions = JArray.Load(reader);
			change(promotions);
			File.WriteAllText(file, promotions.ToString());
			// The changed Storage path gives the second start a phone folder of its own, separate
			// from the one the first start used.
			TestApp.Storage += "-2";
			TestApp.Start(false);
		}

		static JObject Promotion(string id, string type, string title, string start, string end, string variables, double saleValue)
		{
			// Builds the Parse date form: an object with __type Date and an iso string.
			JObject Date(string iso) => new JObject { ["__type"] = "Date", ["iso"] = iso };
			return new JObject
			{
				["objectId"] = id, ["PromotionType"] = type, ["Title"] = title, ["Description"] = title, ["ImageId"] = id,
				["StartDate"] = Date(start), ["EndDate"] = Date(end), ["Priority"] = 0, ["PromotionVariables"] = variables,
				["SaleValue"] = saleValue, ["IsDeleted"] = false,
				["createdAt"] = "2025-01-01T00:00:00.000Z", ["updatedAt"] = "2025-01-01T00:00:00.000Z"
			};
		}

		static decimal Discounted(string productId)
		{
			var product = ProductModel.ProductDictionary[productId];
			// Uses the list price when no promotion applies, so a product outside any promotion
			// reads its normal price.
			return product.IsInPromotion ? product.DiscountedPrice : product.Price;
		}

		[Fact]
		public void PromotionPricesShowInTheCatalogueAndTheCartTakesTheDiscount()
		{
			TestApp.Start();

			var screen = TestApp.Do("tap SKIP", "tap fruits.jpg", "tap OK");
			// The catalogue shows the discounted 5.00 (20% off 6.25) before the list price of
			// 6.25.
			Assert.Matches(@"Bananas[\s\S]*AED 5\.00\s+Label: AED 6\.25", screen);

			screen = TestApp.Do("tap ADD TO CART", "tap Okay Great", "tap ProductsPage_BasketIcon.png");
			// The cart keeps the list price as the subtotal and shows the difference as the
			// discount: 6.25 - 1.25 = 5.00.
			Assert.Matches(@"Subtotal\s+Label: 6\.25", screen);
			Assert.Matches(@"Total Discount\s+Label: 1\.25", screen);
			Assert.Matches(@"Total\s+Label: 5\.00", screen);
		}

		[Fact]
		public void EachSeedPromotionTypeSetsItsPriceForTheActiveBranchOnly()
		{
			TestApp.Start();
			TestApp.Do("tap SKIP"); // the default branch, Marina (1)

			Assert.Equal(6.80m, Discounted("prd01"));   // type 2: 20% off 8.50
			Assert.Equal(9.50m, Discounted("prd08"));   // type 5: new price 9.50
			Assert.Equal(8.78m, Discounted("prd09"));   // type 1: 10% off the juices (9.75), to the fils, Marina only
			Assert.Equal(new[] { "Fresh Fruit Week", "Juice Days", "Water Saver" }, MyDevice.PromotionList.Select(p => p.Title));

			// Another branch, as every branch change sets it (SelectBranchPage, EditAddressPage, the
			// log-in): its prices, and the Marina-only promotion is gone.
			UserClassFunctions.AddActiveBranchToUser(2);
			ProductBranchInfoModel.PopulateProductBranchInfoDictionary(null);
			Cart.Initialize();

			Assert.Equal(7.00m, Discounted("prd01"));   // 20% off Lakeside's 8.75
			// The juices lose the Marina-only promotion and are no longer discounted.
			Assert.Equal(10.00m, Discounted("prd09"));
			Assert.Equal(new[] { "Fresh Fruit Week", "Water Saver" }, MyDevice.PromotionList.Select(p => p.Title));
		}

		[Fact]
		public void APriceRaisedOnTheServerTakesItsPromotionWhenTheCategoryOpens()
		{
			TestApp.Start();
			TestApp.Do("tap SKIP");
			var rows = TestApp.Stored("ProductBranchInfos");
			var apples = rows.Single(r => (string)r["objectId"] == "pbi01b1"); // Red Apples at Marina, 8.50
			// Raises the stored price, and the later updatedAt marks the row as changed since the
			// phone last synced.
			apples["Price"] = 10.0;
			apples["updatedAt"] = DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
			File.WriteAllText(Path.Combine(TestApp.Data, "ProductBranchInfos.json"), rows.ToString());

			var screen = TestApp.Do("tap fruits.jpg", "tap OK");
			// Opening the category picks up 10.00 and applies the running 20% promotion to it:
			// 8.00.
			Assert.Matches(@"Red Apples[\s\S]*AED 8\.00\s+Label: AED 10\.00", screen); // 20% off 10.00
			Assert.Contains("Label: AED 8.00", TestApp.Do("tap Red Apples"));
		}

		[Fact]
		public void ExpiredAndNotYetStartedPromotionsChangeNoPriceAndAreNotListed()
		{
			StartWithPromotions(promotions =>
			{
				// Only these two promotions remain: one has ended and one has not started yet.
				// Each would set its product's price to 0 if it were applied.
				promotions.Clear();
				promotions.Add(Promotion("ended", "4", "Ended", "2020-01-01T00:00:00.000Z", "2021-01-01T00:00:00.000Z", "[{\"ProductID\": \"prd01\", \"NewPrice\": \"0\"}]", 1));
				promotions.Add(Promotion("future", "4", "Future", "2034-01-01T00:00:00.000Z", "2035-01-01T00:00:00.000Z", "[{\"ProductID\": \"prd02\", \"NewPrice\": \"0\"}]", 1));
			});

			TestApp.Do("tap SKIP");

			Assert.False(ProductModel.ProductDictionary["prd01"].IsInPromotion);
			Assert.False(ProductModel.ProductDictionary["prd02"].IsInPromotion);
			Assert.Empty(MyDevice.PromotionList);
			var screen = TestApp.Do("tap CategoriesPage_MenuIcon.png", "tap Promotions");
			// With no active promotion, the page shows its empty text.
			Assert.Contains("There is no promotion right now.", screen);
		}

		[Fact]
		public void EmptyBranchOrProductListsLeaveTheOtherPromotionsInPlace()
		{
			StartWithPromotions(promotions =>
			{
				var none = Promotion("none", "4", "Nowhere", "2025-01-01T00:00:00.000Z", "2035-12-31T00:00:00.000Z", "[{\"ProductID\": \"prd03\", \"NewPrice\": \"0\"}]", 1);
				// An empty Branch array leaves this promotion out everywhere, yet the other
				// promotions still apply and are listed.
				none["Branch"] = new JArray();
				promotions.Add(none);
				// A promotion with an empty product list still counts as active and is listed
				// last.
				promotions.Add(Promotion("empty", "2", "Soon", "2025-01-01T00:00:00.000Z", "2035-12-31T00:00:00.000Z", "[]", 10));
			});

			TestApp.Do("tap SKIP");

			Assert.False(ProductModel.ProductDictionary["prd03"].IsInPromotion);
			Assert.Equal(new[] { "Fresh Fruit Week", "Juice Days", "Water Saver", "Soon" }, MyDevice.PromotionList.Select(p => p.Title));
		}

		[Fact]
		public void PromotionsInTheMenuListThePromotionsAndATapOpensItsDetail()
		{
			TestApp.Start();

			var screen = TestApp.Do("tap SKIP", "tap CategoriesPage_MenuIcon.png", "tap Promotions");
			Assert.Contains("== PromotionsPage ==", screen);
			Assert.Matches(@"Image: promo2\.jpg\s+Label: Juice Days\s+Label: 10% off all juices at the Marina branch\.", screen);

			screen = TestApp.Do("tap Water Saver");
			Assert.Contains("== PromotionDetailPage ==", screen);
			Assert.Matches(@"Mineral Water[\s\S]*AED 9\.50\s+Label: AED 11\.00", screen);
		}

		[Fact]
		public void DetailAddPutsTheProductOrForAPairTheRequiredProductsIntoTheCart()
		{
			StartWithPromotions(promotions => promotions.Add(Promotion("pair", "9", "Milk and Cheese", "2025-01-01T00:00:00.000Z", "2035-12-31T00:00:00.000Z",
				"[{\"ProductID\": \"prd04\", \"NewPrice\": \"2\", \"OutProductID\": \"prd05\", \"OutNewValue\": \"1\"}]", 0)));
			TestApp.Do("tap SKIP", "tap CategoriesPage_MenuIcon.png", "tap Promotions");

			// A pair: ADD on the free cheese puts two milks into the cart, then the product popup.
			var screen = TestApp.Do("tap Milk and Cheese", "tap Cheddar Cheese", "tap ADD");
			// The required milk goes in twice and the free cheese itself is not added.
			Assert.Equal(2, ProductModel.ProductDictionary["prd04"].ProductNumberInCart);
			Assert.Equal(0, ProductModel.ProductDictionary["prd05"].ProductNumberInCart);
			Assert.Contains("Button: Close", screen);
			screen = TestApp.Do("tap +", "tap Close", "tap ProductsPage_BasketIcon.png");
			Assert.Matches(@"Total Discount\s+Label: 12\.75", screen);

			// Any other type: ADD puts the product itself in; a product already in the cart opens
			// the product popup at once.
			TestApp.Do("tap ProductsPage_BasketIcon.png", "back", "tap Fresh Fruit Week", "tap Red Apples", "tap ADD", "tap Okay Great", "tap Close");
			Assert.Equal(1, ProductModel.ProductDictionary["prd01"].ProductNumberInCart);
			screen = TestApp.Do("tap Red Apples");
			Assert.DoesNotContain("Button: ADD", screen);
			// The row shows the stepper with a count of 1 instead of ADD, at the 20% price of
			// 6.80.
			Assert.Matches(@"Red Apples\s+Label: AED 6\.80\s+\[\d+\] Button: -\s+Label: 1", screen);
		}

		[Fact]
		public void TheHomeCarouselShowsAPromotionAndOpensItsDetail()
		{
			TestApp.Start();

			var screen = TestApp.Do("tap SKIP");
			// The slide's element index and image are read from the screen, so the test does not
			// depend on which promotion the carousel shows.
			var slide = Regex.Match(screen, @"\[(\d+)\] CategoryPromotionView\s+Image: (promo\d\.jpg)");
			Assert.True(slide.Success, screen);

			screen = TestApp.Do("tap " + slide.Groups[1].Value);
			Assert.Contains("== PromotionDetailPage ==", screen);
			Assert.Contains("Image: " + slide.Groups[2].Value, screen);
		}
	}
}
