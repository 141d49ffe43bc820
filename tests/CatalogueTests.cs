/*
 * Tests the catalogue: home categories and their tap rules, product lists with the active branch's
 * price and stock, the product detail page and cart, favourites stored on the user, and search
 * with its ranking. Inputs are reached by the bracketed numbers on the lines of
 * Phone.Phone.Screen, and text is typed directly with Phone.Phone.Type. Server JSON files are
 * edited before acting when a test needs a changed branch price or a user. Some checks read app
 * state, such as ProductModel, FavoriteModel and the local database, next to the screen text.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using fenravio.Common.Utilities;
using fenravio.Models;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
	public class CatalogueTests
	{
		/// <summary>The number of the first input element whose line holds the text.</summary>
		static int N(string text)
		{
			// Takes the first line that starts with a bracketed number and holds the text, for
			// example "  [3] Entry: (Search)" gives 3. First throws if no line matches.
			var line = Phone.Phone.Screen.Split('\n').First(l => Regex.IsMatch(l, @"^\s*\[\d+\]") && l.Contains(text));
			return int.Parse(Regex.Match(line, @"\[(\d+)\]").Groups[1].Value);
		}

		static string Search(string text)
		{
			// Types into the search entry and returns the screen that the typing leaves.
			Phone.Phone.Type(N("Entry: (Search)"), text);
			return Phone.Phone.Screen;
		}

		static void Write(string className, JArray objects)
		{
			File.WriteAllText(Path.Combine(TestApp.Data, className + ".json"), objects.ToString());
		}

		/// <summary>A user of the server with a plain password, signed in through the guest checkout.</summary>
		static void AddUser()
		{
			// The same hex SHA-256 form of "1234" that the server keeps for a user's password.
			var hash = string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("1234")).Select(b => b.ToString("x2")));
			// Replaces the _User file with this single user.
			Write("_User", JArray.Parse("[{\"objectId\":\"user000001\",\"username\":\"sara@shop.example\",\"email\":\"sara@shop.example\",\"FirstName\":\"Sara\"," +
				"\"_hashed_password\":\"" + hash + "\",\"createdAt\":\"2026-01-01T00:00:00.000Z\",\"updatedAt\":\"2026-01-01T00:00:00.000Z\"}]"));
		}

		static void SignIn()
		{
			Phone.Phone.Type(N("(Username / Email)"), "sara@shop.example");
			Phone.Phone.Type(N("(Password / PIN)"), "1234");
			TestApp.Do("tap SIGN IN");
		}

		[Fact]
		public void HomeShowsTheCategoriesAndATapFollowsTheCategoryRules()
		{
			TestApp.Start();
			var home = TestApp.Do("tap SKIP");
			Assert.Contains("BrowseCategoriesPage", home);
			Assert.Contains("Entry: (Search)", home);
			// All five category images are shown on the home page.
			foreach (var category in new[] { "fruits", "dairy", "meat", "drinks", "tobacco" })
				Assert.Contains(category + ".jpg", home);

			Assert.Contains("StoreInfo", TestApp.Do("tap CategoriesPage_MenuIcon.png", "tap Shop Info"));
			TestApp.Do("back");

			// Tobacco asks first: No stays home, Yes opens it.
			Assert.Contains("Age Check", TestApp.Do("tap tobacco.jpg"));
			// Answering No leaves no dialog open on the home page.
			Assert.DoesNotContain("== dialog", TestApp.Do("tap No"));
			Assert.Contains("Pipe Tobacco", TestApp.Do("tap tobacco.jpg", "tap Yes"));
			TestApp.Do("back");

			// Without an active branch, meat still opens after its notice; another category asks to restart.
			UserClassFunctions.AddActiveBranchToUser(-1);
			Assert.Contains("Please Note", TestApp.Do("tap meat.jpg"));
			var meat = TestApp.Do("tap OK");
			Assert.Contains("BrowseProductsPage", meat);
			Assert.Contains("Chicken Breast", meat);
			TestApp.Do("back");
			// Any category other than meat asks for a restart without an active branch, and OK
			// goes to the login page.
			Assert.Contains("Restart Needed", TestApp.Do("tap dairy.jpg"));
			Assert.Contains("LoginPage", TestApp.Do("tap OK"));
		}

		[Fact]
		public void ProductsOfACategoryShowTheActiveBranchsPriceAndStockAndGoIntoTheCart()
		{
			TestApp.Start();
			// The Marina branch (the guest's) changes the cheese's price and runs out of it.
			var infos = TestApp.Stored("ProductBranchInfos");
			// pbi05b1 is the cheese's row for the guest's branch; its updatedAt moves a minute
			// ahead before it is written back.
			var cheese = infos.First(x => (string)x["objectId"] == "pbi05b1");
			cheese["Price"] = 14.0;
			cheese["IsInStock"] = false;
			cheese["updatedAt"] = DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
			Write("ProductBranchInfos", infos);

			TestApp.Do("tap SKIP");
			var dairy = TestApp.Do("tap dairy.jpg");
			Assert.Contains("BrowseProductsPage", dairy);
			Assert.Contains("Cheddar Cheese", dairy);
			// The price 14.0 is shown with two decimals as "AED 14.00".
			Assert.Contains("AED 14.00", dairy);
			Assert.Contains("OUT OF STOCK", dairy);
			var header = ((fenravio.MainViews.IPage)Xamarin.Forms.Application.Current.MainPage).Header;
			// The category title in the header must be visible, that is, not transparent.
			Assert.Contains(header.Children.OfType<Xamarin.Forms.Label>(), l => l.Text == "Dairy & Eggs" && l.TextColor != Xamarin.Forms.Color.Transparent);
			// Tapping an out-of-stock product leaves the basket count at 0.
			Assert.Contains("ProductsPage_BasketIcon.png 0", TestApp.Do("tap OUT OF STOCK"));

			// ADD TO CART and then + brings the count to 2, which the basket icon shows.
			var milk = TestApp.Do("tap Milk", "tap ADD TO CART", "tap +");
			Assert.Contains("Fresh Milk", milk);
			Assert.Contains("ProductsPage_BasketIcon.png 2", milk);
			// Two taps on - from 2 reach the removal prompt instead of going to 0.
			Assert.Contains("Remove Product", TestApp.Do("tap -", "tap -"));
			Assert.Contains("ADD TO CART", TestApp.Do("tap Remove"));
			// The local product row also records 0 in the cart.
			Assert.Equal(0, MyDevice.db.Table<ProductClass>().ToList().First(x => x.objectId == "prd04").ProductNumberInCart);

			var detail = TestApp.Do("tap Fresh Milk");
			Assert.Contains("ProductDetailPage", detail);
			Assert.Contains("Full cream fresh milk.", detail);
		}

		[Fact]
		public void ProductDetailShowsThePromotionPriceAndEditsTheCart()
		{
			TestApp.Start();
			TestApp.Do("tap SKIP");
			TestApp.Start(fresh: false); // the promotions of the first sync apply from the next start
			TestApp.Do("tap SKIP", "tap fruits.jpg", "tap OK");

			var bananas = TestApp.Do("tap Bananas");
			Assert.Contains("Label: Bananas 1 kg", bananas);
			Assert.Contains("Ripe yellow bananas.", bananas);
			Assert.Contains("prd02.jpg", bananas);
			// Only the promotion price is shown, not the regular one.
			Assert.Contains("AED 5.00", bananas);
			Assert.DoesNotContain("AED 6.25", bananas);

			// Add to Cart, confirming the dialog, and one more add bring the quantity to 2.
			var added = TestApp.Do("tap A d d   t o   C a r t", "tap Okay Great", "tap ProductDetailAdd.png");
			Assert.Contains("ProductDetailRemove.png", added);
			Assert.Contains("Label: 2", added);
			Assert.Contains("Remove Product", TestApp.Do("tap ProductDetailRemove.png", "tap ProductDetailRemove.png"));
			// Cancel at the removal prompt keeps the quantity at 1.
			Assert.Contains("Label: 1", TestApp.Do("tap Cancel"));
			Assert.Contains("A d d   t o   C a r t", TestApp.Do("tap ProductDetailRemove.png", "tap Remove"));

			var tomatoes = TestApp.Do("back", "tap Vegetables", "tap Tomatoes");
			Assert.Contains("Label: Tomatoes 500 g", tomatoes);
			Assert.Contains("AED 4.00", tomatoes);
		}

		[Fact]
		public void FavouritesAreMarkedOnTheCellsListedAndComeBackAtTheNextLogin()
		{
			TestApp.Start();
			AddUser();
			// A guest signs in from the checkout, keeping the branch.
			TestApp.Do("tap SKIP", "tap dairy.jpg", "tap ADD TO CART", "tap ProductsPage_BasketIcon.png", "tap CHECKOUT NOW", "tap OK");
			SignIn();

			TestApp.Do("tap dairy.jpg", "tap ProductCell_FavoriteOff.png", "tap Milk", "tap ProductCell_FavoriteOff.png");
			// The server user keeps the favourites as one comma-separated field.
			Assert.Equal(new[] { "prd04", "prd05" }, ((string)TestApp.Stored("_User")[0]["Favorites"]).Split(',').OrderBy(x => x));

			var home = TestApp.Do("back");
			Assert.Contains("Label: Favorites", home);
			Assert.Contains("Cheddar Cheese", home);
			Assert.Contains("Fresh Milk", home);
			// Unfavourites the first cell marked on. Which product that is is not fixed, so the
			// kept one is read back from FavoriteModel.
			Phone.Phone.Tap(N("ProductCell_FavoriteOn.png"));
			Assert.Single(FavoriteModel.FavoriteDictionary);
			Assert.Equal(FavoriteModel.FavoriteDictionary.Single(), (string)TestApp.Stored("_User")[0]["Favorites"]);
			var kept = ProductModel.ProductDictionary[FavoriteModel.FavoriteDictionary.Single()].Name;
			var gone = kept == "Fresh Milk" ? "Cheddar Cheese" : "Fresh Milk";
			Assert.DoesNotContain(gone, Phone.Phone.Screen);

			var favourites = TestApp.Do("tap CategoriesPage_MenuIcon.png", "tap Favourites");
			Assert.Contains("FavoritesPage", favourites);
			Assert.Contains(kept, favourites);
			Assert.DoesNotContain(gone, favourites);

			// Another phone: the favourites come with the user.
			TestApp.Storage += "-2";
			TestApp.Start(fresh: false);
			// The new phone has no favourites until someone signs in.
			Assert.Empty(FavoriteModel.FavoriteDictionary);
			SignIn();
			Assert.Equal(new[] { FavoriteModel.FavoriteDictionary.Single() }, MyDevice.db.Table<FavoritesClass>().ToList().Select(x => x.productID));
			Assert.Equal(ProductModel.ProductDictionary.Values.Single(x => x.Name == kept).ProductID, FavoriteModel.FavoriteDictionary.Single());
		}

		[Fact]
		public void SearchNeedsThreeLettersAlertsWithoutHitsAndGroupsHitsByCategory()
		{
			TestApp.Start();
			TestApp.Do("tap SKIP");

			// Two letters only put a warning into the search entry's placeholder.
			Assert.Contains("Entry: (Search) Must be longer than 2 characters!", Search("ap"));
			Assert.Contains("No Results", Search("xyzzy"));
			Assert.Contains("BrowseCategoriesPage", TestApp.Do("tap OK"));

			var hits = Search("apple");
			Assert.Contains("SearchPage", hits);
			// Hits are grouped by category, with beverages before fruits and vegetables.
			Assert.True(hits.IndexOf(" BEVERAGES ") < hits.IndexOf(" FRUITS & VEGETABLES "));
			Assert.True(hits.IndexOf("Apple Juice") < hits.IndexOf("Red Apples"));
			Assert.DoesNotContain("Orange Juice", hits);

			// A search from the search page: its cells take taps.
			Assert.Contains("Orange Juice", Search("juice"));
			// Cells on the search page open the product detail.
			Assert.Contains("ProductDetailPage", TestApp.Do("tap Orange Juice"));
		}

		[Fact]
		public void SearchRanksCategoryHitsThenNameStartsThenPartsAndTypos()
		{
			TestApp.Start();
			TestApp.Do("tap SKIP");

			string[] Ranked(string text)
			{
				// Waits for the search to finish and reads the ranked list directly.
				ProductModel.PopulateSearchProductList(text).Wait();
				return ProductModel.mSearchProductList.Select(x => x.Name).ToArray();
			}

			// "Fresh Fruits" holds the text, so its products come before the name that starts with it.
			Assert.Equal("Fresh Milk", Ranked("fresh").Last());
			// The order of the first two category hits is not fixed, so they are sorted before
			// comparing.
			Assert.Equal(new[] { "Bananas", "Red Apples" }, Ranked("fresh").Take(2).OrderBy(x => x));
			// A name starting with the word before a name holding it in part.
			Assert.Equal(new[] { "Apple Juice", "Red Apples" }, Ranked("apple"));
			// Within the category tier the closer name first.
			Assert.Equal(new[] { "Apple Juice", "Orange Juice" }, Ranked("juice"));
			// One letter off still finds it; nothing alike finds nothing.
			Assert.Equal(new[] { "Tomatoes" }, Ranked("tomatos"));
			// A text unlike any name finds nothing.
			Assert.Empty(Ranked("xyzzy"));
		}
	}
}
