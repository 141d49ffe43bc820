/*
 * Walks the app's menu to the shop info and branches pages and checks what they show, that Call
 * and Find hand the branch's number and location to the phone, that back returns to the earlier
 * page, and which branches the list drops.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
	public class StoreInfoTests
	{
		/// <summary>
		/// Starts fresh, passes the intro with SKIP and opens the side menu, so each test starts on
		/// the chosen page.
		/// </summary>
		static string OpenFromTheMenu(string item)
		{
			TestApp.Start();
			return TestApp.Do("tap SKIP", "tap CategoriesPage_MenuIcon.png", "tap " + item);
		}

		[Fact]
		public void ShopInfoAndBranchesShowTheOpeningHoursAboveTheOtherBranches()
		{
			var screen = OpenFromTheMenu("Shop Info");

			Assert.Contains("== StoreInfo ==", screen);
			Assert.Contains("Label: Sunday: 08:00 AM - 11:00 PM", screen);
			Assert.Contains("Label: Friday: 09:00 AM - 11:59 PM", screen);
			Assert.Matches(@"Label: Lakeside Branch\s+Label: 09:00 - 23:00\s+Label: \+97160000002\s+Label: lakeside@shop\.example", screen);

			// Both menu entries must render exactly the same screen.
			Assert.Equal(screen, TestApp.Do("back", "tap CategoriesPage_MenuIcon.png", "tap Branches"));
		}

		[Fact]
		public void CallDialsTheBranch()
		{
			OpenFromTheMenu("Branches");

			TestApp.Do("tap Call");

			// The phone log records what the app opens; Call should open a tel: URI with the
			// branch number.
			Assert.Contains("open: tel:+97160000002", Phone.Phone.Log.ToString());
		}

		[Fact]
		public void FindShowsTheBranchInTheMapsApp()
		{
			OpenFromTheMenu("Branches");

			TestApp.Do("tap Find");

			Assert.Contains("[maps] Fenravio at 25.295, 55.372", Phone.Phone.Log.ToString());
		}

		[Fact]
		public void BackReturnsToThePageTheUserCameFrom()
		{
			TestApp.Start();
			TestApp.Do("tap SKIP", "tap fruits.jpg", "tap OK");

			// The products page shows its back button as [1] and the menu button as [2].
			var screen = TestApp.Do("tap 2", "tap Shop Info", "back");
			Assert.Contains("== BrowseProductsPage ==", screen);
			Assert.Contains("Label: Fruits & Vegetables", screen);

			screen = TestApp.Do("tap 2", "tap Branches", "tap BackButton_Grey.png");
			Assert.Contains("== BrowseProductsPage ==", screen);
		}

		[Fact]
		public void TheListLeavesOutTheActiveAndTheDeletedBranches()
		{
			TestApp.Start();
			var file = Path.Combine(TestApp.Data, "Branches.json");
			JArray branches;
			// Dates stay strings, so the existing branches' createdAt and updatedAt are written
			// back unchanged.
			using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(file))) { DateParseHandling = DateParseHandling.None })
				branches = JArray.Load(reader);
			JObject Branch(int id, string name, bool open, bool deleted) => new JObject
			{
				["objectId"] = "branch" + id, ["ID"] = id, ["Name"] = name, ["isStoreOpen"] = open, ["IsDeleted"] = deleted,
				["lat"] = 25.2, ["lng"] = 55.3, ["MailAddress"] = "", ["OpenHours"] = "", ["PhoneNumber"] = "+9710", ["pinPoints"] = new JArray(),
				["createdAt"] = "2025-01-01T00:00:00.000Z", ["updatedAt"] = "2025-01-01T00:00:00.000Z"
			};
			branches.Add(Branch(3, "Closed Branch", false, false));
			branches.Add(Branch(4, "Deleted Branch", true, true));
			File.WriteAllText(file, branches.ToString());
			// The changed storage path gives the next start empty phone storage, while fresh:
			// false keeps the edited data folder.
			TestApp.Storage += "-2";
			TestApp.Start(false);

			var screen = TestApp.Do("tap SKIP", "tap CategoriesPage_MenuIcon.png", "tap Branches"); // the active branch: Marina

			Assert.Contains("Label: Lakeside Branch", screen);
			// A branch with isStoreOpen false is still listed.
			Assert.Contains("Label: Closed Branch", screen);
			Assert.DoesNotContain("Marina Branch", screen);
			Assert.DoesNotContain("Deleted Branch", screen);
		}
	}
}
