/*
 * Checks that a fresh start copies the seeded categories and products into the local database and
 * shows the login page, and that a start over a broken database shows a restart message.
 */
using System.IO;
using System.Linq;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using Xunit;

namespace tests
{
	public class StartTests
	{
		[Fact]
		public void FirstStartSyncsTheSeedShopAndShowsTheLoginPage()
		{
			var screen = TestApp.Start();

			Assert.Contains("LoginPage", screen);
			Assert.Contains("SIGN IN", screen);
			var categories = TestApp.Stored("Categories").Select(c => (string)c["objectId"]).OrderBy(x => x);
			// Both id lists are sorted, so the order in which rows were stored does not matter.
			Assert.Equal(categories, MyDevice.db.Table<CategoryClass>().ToList().Select(c => c.objectId).OrderBy(x => x));
			var products = TestApp.Stored("Products").Select(c => (string)c["objectId"]).OrderBy(x => x);
			Assert.Equal(products, MyDevice.db.Table<ProductClass>().ToList().Select(c => c.objectId).OrderBy(x => x));
		}

		[Fact]
		public void AStartThatFailsSaysSoInsteadOfStayingOnTheLoadingPage()
		{
			TestApp.Start();
			// Writing 200 junk characters over the database file breaks the next start, and fresh:
			// false keeps this storage folder.
			File.WriteAllText(Path.Combine(TestApp.Storage, "fenravio.db3"), new string('x', 200));

			var screen = TestApp.Start(fresh: false);
			Assert.Contains("Restart Needed", screen);
		}
	}
}
