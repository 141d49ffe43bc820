/*
 * Tests stamp cards: fetching stamp data at sign-in, opening a card, staff stamping with a PIN,
 * and redeeming the discount item. SignIn writes a user, and optionally a Juice Card count, into
 * the server files before signing in, so the counts the app fetches come from there. Counts are
 * checked on both sides: ServerCount reads the stored UserStamps row and LocalCount reads the
 * phone's local database. The tests expect the two counts to agree after every stamping and every
 * redemption.
 */
using System.IO;
using System.Linq;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
	public class StampsTests
	{
		const string Hashed = "3decc521dea555054132d8bdcae9a03238fc314f0172d7832924e9289c1c7204"; // "secret12"

		/// <summary>Starts the app, puts a user (and the user's stamp count on the Juice Card, if given) on the
		/// server, gives the phone an active branch and signs in, which lands on the home page.</summary>
		static void SignIn(int? juiceCount = null)
		{
			TestApp.Start();
			Write("_User", new JObject { ["objectId"] = "user000001", ["username"] = "sam@example.com", ["email"] = "sam@example.com", ["_hashed_password"] = Hashed, ["FirstName"] = "Sam", ["LastName"] = "Stone" });
			if (juiceCount != null)
				Write("UserStamps", new JObject { ["objectId"] = "ustamp0001", ["UserId"] = "user000001", ["StampId"] = "stamp00002", ["Count"] = juiceCount });
			UserClassFunctions.AddActiveBranchToUser(1);
			Assert.Contains("BrowseCategoriesPage", TestApp.Do("type 1 sam@example.com", "type 2 secret12", "tap SIGN IN"));
		}

		static void Write(string className, JObject o)
		{
			var all = TestApp.Stored(className);
			// Both timestamps are set so the row has the fields a saved server object carries.
			o["createdAt"] = o["updatedAt"] = "2026-01-01T00:00:00.000Z";
			all.Add(o);
			File.WriteAllText(Path.Combine(TestApp.Data, className + ".json"), all.ToString());
		}

		static string OpenJuiceCard() => TestApp.Do("tap 1", "tap Stamps", "tap Juice Card");

		static int ServerCount() => (int)TestApp.Stored("UserStamps").Single()["Count"];

		/// <summary>
		/// Single fails the test unless the phone holds exactly one stamp row.
		/// </summary>
		static int LocalCount() => MyDevice.db.Table<UserStampClass>().ToList().Single().Count;

		[Fact]
		public void StampDataIsFetchedAndAStampProductInTheCartShowsItsCard()
		{
			SignIn(juiceCount: 3);

			Assert.Equal(new[] { "Fruit Card", "Juice Card" }, StampModel.StampList.Select(x => x.Title));
			Assert.True(ProductModel.ProductDictionary["prd09"].IsInStamp);
			Assert.False(ProductModel.ProductDictionary["prd08"].IsInStamp);
			// The fetched count is kept both in the in-memory list and in the local table.
			Assert.Equal(3, UserStampModel.UserStampList.Single(x => x.StampId == "stamp00002").Count);
			Assert.Equal(3, LocalCount());

			// Adding a juice, which is a stamp product, raises the card notice naming the Juice
			// Card.
			var screen = TestApp.Do("tap drinks.jpg", "tap ADD TO CART");
			Assert.Contains("popup StampCardAvailablePopUpPage", screen);
			Assert.Contains("Juice Card", screen);
		}

		[Fact]
		public void AStampWithoutProductsLetsTheAppStart()
		{
			TestApp.Start();
			Write("Stamps", new JObject { ["objectId"] = "stamp00003", ["Title"] = "New Card", ["Description"] = "Soon", ["ImageId"] = "stamp01", ["Count"] = 6, ["StampsType"] = "2", ["StampVariables"] = new JArray(), ["IsDeleted"] = false });
			// A separate phone folder makes the next start sync the new stamp, whose
			// StampVariables is an empty array.
			TestApp.Storage += "-2";

			Assert.Contains("== LoginPage ==", TestApp.Start(false));
			Assert.Contains(StampModel.StampList, x => x.Title == "New Card");
		}

		[Fact]
		public void ASignedInUserOpensAStampCardFromTheMenuAndSignedOutGoesToLogin()
		{
			SignIn(juiceCount: 3);

			var screen = TestApp.Do("tap 1", "tap Stamps");
			Assert.Contains("Fruit Card", screen);
			screen = TestApp.Do("tap Juice Card");
			Assert.Contains("popup StampCardPopUpPage", screen);
			// 3 stamps saved on a six-stamp card leave 3 more to go.
			Assert.Contains("Just 3 more stamps to go!", screen);

			screen = TestApp.Do("tap View included products");
			Assert.Contains("popup IncludedProductsPopUpPage", screen);
			Assert.Contains("Orange Juice", screen);
			Assert.Contains("AED 9.75", screen);

			TestApp.Do("back", "back", "tap 1", "tap LOG OUT");
			// Logging out empties the user's stamp list.
			Assert.Empty(UserStampModel.UserStampList);
			Assert.Contains("LoginPage", TestApp.Do("tap SKIP", "tap 1", "tap Stamps"));
		}

		[Fact]
		public void StaffStampsTheCardWithTheSettingsPin()
		{
			SignIn();
			OpenJuiceCard();

			// Stamping with no slot marked shows an alert, and closing it opens no PIN popup.
			Assert.Contains("Please tap the stamps you want to add first.", TestApp.Do("tap Stamp My Card!"));
			Assert.DoesNotContain("StaffVerificationPopUpPage", TestApp.Do("tap OK"));

			Assert.Contains("+2 Stamps", TestApp.Do("tap 2", "tap 3", "tap Stamp My Card!"));
			Assert.Contains("Wrong PIN", TestApp.Do("type 2 1111", "tap Enter"));
			// A wrong PIN stores nothing on the server.
			Assert.Empty(TestApp.Stored("UserStamps"));

			var screen = TestApp.Do("tap OK", "type 2 4321", "tap Enter");
			Assert.Contains("2 new Stamps have been added to your card successfully.", screen);
			// The two tapped slots add two stamps, and with no earlier row the count starts at 2
			// on both sides.
			Assert.Equal(2, ServerCount());
			Assert.Equal(2, LocalCount());
			Assert.DoesNotContain("popup", TestApp.Do("tap Okay Great"));
		}

		[Fact]
		public void UnmarkingTheLastStampTakesBackTheTickedDiscountItem()
		{
			SignIn(juiceCount: 5);
			OpenJuiceCard();

			// With five stamps saved, tap 2 marks the sixth and last slot. Unmarking that slot
			// after ticking the discount item also clears the tick, so nothing is left to stamp.
			var screen = TestApp.Do("tap 2", "tap Get your Discount Item now as well?", "tap 2", "tap Stamp My Card!");
			Assert.Contains("Please tap the stamps you want to add first.", screen);
			Assert.DoesNotContain("StaffVerificationPopUpPage", screen);
		}

		[Fact]
		public void AFullCardGivesTheDiscountItemIntoTheCart()
		{
			SignIn();
			OpenJuiceCard();
			// A first stamping that fills the card at once.
			TestApp.Do("tap 2", "tap 3", "tap 4", "tap 5", "tap 6", "tap 7", "tap Stamp My Card!", "type 2 4321");
			// Six taps on an empty card fill it in one stamping.
			Assert.Contains("Card is now complete!", TestApp.Do("tap Enter"));
			Assert.Contains("popup DiscountItemPopUpPage", TestApp.Do("tap Okay Great"));

			var screen = TestApp.Do("tap ADD TO MY CART");
			Assert.Contains("Apple Juice", screen);
			screen = TestApp.Do("tap SELECT");
			Assert.Contains("popup CongratsDiscountItemPopUpPage", screen);
			Assert.Contains("Orange Juice", screen);

			// The chosen item is stored as a reward on the phone, and both counts go back to 0.
			var reward = MyDevice.db.Table<StampRewardClass>().ToList().Single();
			Assert.Equal(("prd09", "stamp00002"), (reward.ProductId, reward.StampId));
			Assert.Equal(0, ServerCount());
			Assert.Equal(0, LocalCount());

			// One unit of the discount item is free.
			screen = TestApp.Do("tap Go To Cart");
			Assert.DoesNotContain("popup", screen);
			// One free unit brings the cart total to 0.00.
			Assert.Contains("CHECKOUT NOW AED 0.00", screen);
		}

		[Fact]
		public void TheCardsProductsFollowTheStampType()
		{
			TestApp.Start();

			var fruit = StampModel.StampList.Single(x => x.StampType == "1");
			var juice = StampModel.StampList.Single(x => x.StampType == "2");
			// Type 1 and type 2 cards each resolve to two products, while a type 3 card resolves
			// to none even with a product id in its variables.
			Assert.Equal(new[] { "prd01", "prd02" }, StampModel.GetStampProducts(fruit).Select(x => x.ProductID).OrderBy(x => x));
			Assert.Equal(new[] { "prd09", "prd10" }, StampModel.GetStampProducts(juice).Select(x => x.ProductID).OrderBy(x => x));
			Assert.Empty(StampModel.GetStampProducts(new StampClass { StampType = "3", StampVariables = "prd01" }));
			Assert.Equal(new[] { fruit.objectId }, ProductModel.ProductDictionary["prd01"].ProductRelatedStamps.Select(x => x.objectId).Distinct());
		}

		[Theory]
		[InlineData("in store")]
		[InlineData("with the last stamp")]
		public void RedeemingResetsTheCount(string way)
		{
			SignIn(juiceCount: 5);
			// Five stamps are saved, so the sixth slot is the first that takes a tap.
			OpenJuiceCard();
			// There are two routes to the same PIN entry: stamp the last slot and then choose
			// redemption in store, or stamp it with the discount item ticked in one step.
			if (way == "in store")
				TestApp.Do("tap 2", "tap Stamp My Card!", "type 2 4321", "tap Enter", "tap Okay Great", "tap IN STORE");
			else
				Assert.Contains("+1 Stamps +Discount Item", TestApp.Do("tap 2", "tap Get your Discount Item now as well?", "tap Stamp My Card!"));

			var screen = TestApp.Do("type 2 4321", "tap Enter");
			Assert.Contains("You have received your Discount Item!", screen);
			Assert.Equal(0, ServerCount());
			Assert.Equal(0, LocalCount());
		}
	}
}
