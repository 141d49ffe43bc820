/*
 * Exercises the delivery-address screens and the branch choice through TestApp commands. A user
 * signs up through the app, each address field is picked in its popup, and Confirm saves the
 * address. The checks then compare the UserAddress server file, the local address table and the
 * user's active branch. Branch availability is changed by editing Branches.json and restarting
 * with fresh: false. Number reads element indexes off the screen text, so commands can target
 * fields whose numbers are not fixed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using Newtonsoft.Json.Linq;
using Parse;
using Xunit;

namespace tests
{
	/// <summary>Issue 5: add, edit and choose delivery addresses, and shop from a branch.</summary>
	public class AddressesTests
	{
		[Fact]
		public void AddAnAddressSavesItOnTheServerAndMakesItActive()
		{
			TestApp.Start();
			// A newly signed-up user with no address lands on EditAddressPage.
			Assert.Contains("== EditAddressPage ==", SignUp());

			// Confirm with nothing picked reports the address as incomplete.
			Assert.Contains("Address Incomplete", TestApp.Do("tap Confirm"));
			TestApp.Do("tap OK");
			Fill("Dubai", "Al Barsha", "OTHER", "Lakeside Branch", "3");
			// With every popup filled, Confirm still asks for a mandatory field; the Full address
			// editor typed next supplies it.
			Assert.Contains("is mandatory", TestApp.Do("tap Confirm"));
			TestApp.Do("tap OK");
			TestApp.Do("type " + Number("Editor", "Full address") + " Near the mosque");
			// A send that fails (the server cannot store it) is sent again on the next confirm.
			var failing = Path.Combine(TestApp.Data, "UserAddress.json");
			Directory.CreateDirectory(failing);
			Assert.Contains("Connection Problem", TestApp.Do("tap Confirm"));
			Directory.Delete(failing);
			TestApp.Do("tap OK");
			Assert.Contains("Address Saved", TestApp.Do("tap Confirm"));
			Assert.Contains("== BrowseCategoriesPage ==", TestApp.Do("tap OK"));

			var stored = Assert.Single(TestApp.Stored("UserAddress"));
			Assert.Equal(ParseUser.CurrentUser.ObjectId, (string)stored["UserID"]);
			// The picked OTHER building and Lakeside Branch are stored by id, here bdBarshaO and
			// 2, with the typed note.
			Assert.Equal(("bdBarshaO", 2, "3", "Near the mosque"),
				((string)stored["BuildingId"], (int)stored["BranchId"], (string)stored["ApartmentNumber"], (string)stored["Note"]));
			var active = AddressClassFunctions.GetActiveAddress();
			Assert.Equal((string)stored["objectId"], active.Id);
			// The saved address becomes active, and its branch becomes the user's active branch.
			Assert.Equal(2, UserClassFunctions.GetActiveBranchFromUser());
		}

		[Fact]
		public void EditAnAddressUpdatesItsRowOnTheServerAndOnThePhone()
		{
			TestApp.Start();
			SignUp();
			AddAddress("Dubai", "Al Barsha", "Garden Heights Block A", "Lakeside Branch", "12");
			TestApp.Do("tap 1", "tap My Profile", "tap Garden Heights Block A");

			// Confirming an unchanged address reports No Changes instead of saving.
			Assert.Contains("No Changes", TestApp.Do("tap Confirm"));
			TestApp.Do("tap OK");
			// The apartment changes to 14 and the branch moves from Lakeside to Marina.
			TestApp.Do("type " + Number("Entry", "Apartment Number") + " 14", "tap Lakeside Branch", "tap Marina Branch");
			var screen = TestApp.Do("tap Confirm", "tap OK");

			Assert.Contains("== SettingsPage ==", screen);
			Assert.Contains("14, Garden Heights Block A, Al Barsha / Marina Branch (active)", screen);
			var stored = Assert.Single(TestApp.Stored("UserAddress"));
			Assert.Equal(("14", 1), ((string)stored["AddressLine3"], (int)stored["BranchId"]));
			var local = Assert.Single(AddressClassFunctions.GetAllAddresses());
			// The local row keeps the server's objectId and takes the new values, staying active.
			Assert.Equal(((string)stored["objectId"], "14", 1, true), (local.Id, local.AddressLine3, local.BranchId.Value, local.IsActive));
			Assert.Equal(1, UserClassFunctions.GetActiveBranchFromUser());
		}

		[Fact]
		public void AnAddressWhoseBuildingNoBranchServesNowOpensWithoutABranch()
		{
			TestApp.Start();
			SignUp();
			AddAddress("Sharjah", "Al Nahda", "Lakeside Residence", null, "7");
			// Branch 2 is closed, and the restart with storage kept loads the change.
			CloseBranch(2);
			TestApp.Start(fresh: false);

			var screen = TestApp.Do("tap 1", "tap My Profile", "tap Lakeside Residence");
			Assert.Contains("== EditAddressPage ==", screen);
			// The address opens with an empty branch, and Confirm refuses it as incomplete.
			Assert.Contains("Label: Branch", screen);
			Assert.Contains("Address Incomplete", TestApp.Do("tap Confirm"));
		}

		[Fact]
		public void ChangingTheCityAreaOrVillaClearsTheBuildingAndBranchPickedBefore()
		{
			TestApp.Start();
			SignUp();
			Fill("Dubai", "Al Barsha", "Garden Heights Block B", "Marina Branch", "22");
			// Changing the area after a building was picked clears the building, so Confirm fails.
			TestApp.Do("tap Al Barsha", "tap Marina");
			Assert.Contains("Address Incomplete", TestApp.Do("tap Confirm"));
			// Changing the city clears the picks below it, including the area chosen before.
			TestApp.Do("tap OK", "tap Building Name", "tap Harbour View Tower", "tap Dubai", "tap Sharjah");
			Assert.Contains("Address Incomplete", TestApp.Do("tap Confirm"));
			// Switching to Villa clears the picked building, so a street or cluster is needed
			// instead.
			TestApp.Do("tap OK", "tap Neighbourhood / Area", "tap Al Nahda", "tap Building Name", "tap Lakeside Residence", "tap Villa");
			Assert.Contains("Address Incomplete", TestApp.Do("tap Confirm"));
			TestApp.Do("tap OK", "tap Street / Cluster", "tap Lakeside Villas");
			Assert.Contains("Address Saved", TestApp.Do("tap Confirm"));

			var stored = Assert.Single(TestApp.Stored("UserAddress"));
			// Only the final picks are stored: the villa street id and its serving branch 2.
			Assert.Equal(("Al Nahda", "bdNahdaV", 2), ((string)stored["Address"], (string)stored["BuildingId"], (int)stored["BranchId"]));
		}

		[Fact]
		public void ChooseASavedAddressAndTheBranchToShopFrom()
		{
			TestApp.Start();
			SignUp();
			AddAddress("Dubai", "Al Barsha", "Garden Heights Block A", "Lakeside Branch", "12");
			TestApp.Do("tap 1", "tap My Profile", "tap ADD ADDRESS");
			AddAddress("Sharjah", "Al Nahda", "Lakeside Villas", null, "V7", villa: true);
			// With two saved addresses, the restart offers the choice of a saved address.
			TestApp.Start(fresh: false);

			TestApp.Do("tap SELECT A SAVED ADDRESS");
			var screen = TestApp.Do("tap Garden Heights Block A");
			Assert.Contains("PLEASE CONFIRM", screen);
			// This building has two serving branches, so the app asks which one to shop from.
			Assert.Contains("[Marina Branch, Lakeside Branch]", screen);
			TestApp.Do("pick " + Number("Picker", "Select Branch...") + " Marina Branch");
			Assert.Contains("== BrowseCategoriesPage ==", TestApp.Do("tap Place Order"));

			var active = AddressClassFunctions.GetActiveAddress();
			Assert.Equal("bdBarsha1", active.BuildingId);
			// Exactly one address is active after the choice.
			Assert.Single(AddressClassFunctions.GetAllAddresses(), x => x.IsActive);
			Assert.Equal(1, UserClassFunctions.GetActiveBranchFromUser());
			// The checkout looks for the active address among those of the active branch.
			Assert.Contains(AddressClassFunctions.GetAddressList(1), x => x.Id == active.Id);
		}

		[Fact]
		public void AGuestShopsFromTheDefaultBranchWithoutAnAddress()
		{
			TestApp.Start();

			Assert.Contains("== BrowseCategoriesPage ==", TestApp.Do("tap SKIP"));
			// A guest gets the branch at ReleaseConfig.DefaultBranchIndex of
			// BranchHelper.BranchList, and no address is stored.
			Assert.Equal(BranchHelper.BranchList[ReleaseConfig.DefaultBranchIndex].ID, UserClassFunctions.GetActiveBranchFromUser());
			Assert.Null(ParseUser.CurrentUser);
			Assert.Empty(TestApp.Stored("UserAddress"));

			// The next start reads the stored branch.
			TestApp.Start(false);
			Assert.Equal(BranchHelper.BranchList[ReleaseConfig.DefaultBranchIndex].ID, UserClassFunctions.GetActiveBranchFromUser());
		}

		[Fact]
		public void ServingBranchesAreTheOpenBranchesLinkedToTheBuilding()
		{
			TestApp.Start();
			Assert.Equal(new[] { 1 }, Serving("bdMarina1"));
			Assert.Equal(new[] { 1, 2 }, Serving("bdBarsha1"));
			Assert.Equal(new[] { 2 }, Serving("bdNahdaV"));
			// An empty building id has no serving branches.
			Assert.Empty(Serving(""));

			// After branch 2 closes, only branch 1 serves bdBarsha1, and bdNahda1 has no branch at
			// all.
			CloseBranch(2);
			TestApp.Start(fresh: false);

			Assert.Equal(new[] { 1 }, Serving("bdBarsha1"));
			Assert.Empty(Serving("bdNahda1"));
		}

		[Fact]
		public void TheStartAndTheLoginRouteByTheNumberOfSavedAddresses()
		{
			// Start routing: no address leads to EditAddressPage, one to BrowseCategoriesPage, and
			// two to AvailableAddressPage.
			TestApp.Start();
			SignUp();
			Assert.Contains("== EditAddressPage ==", TestApp.Start(fresh: false));

			AddAddress("Dubai", "Marina", "Harbour View Tower", null, "5");
			Assert.Contains("== BrowseCategoriesPage ==", TestApp.Start(fresh: false));

			TestApp.Do("tap 1", "tap My Profile", "tap ADD ADDRESS");
			AddAddress("Dubai", "Marina", "Palm Crest Tower", null, "6");
			Assert.Contains("== AvailableAddressPage ==", TestApp.Start(fresh: false));

			// A new phone: the login finds the two addresses on the server.
			TestApp.Storage = Path.Combine(Path.GetDirectoryName(TestApp.Storage), "phone2");
			TestApp.Start(fresh: false);
			Assert.Contains("== AvailableAddressPage ==", TestApp.Do("type 1 sam@example.com", "type 2 secret12", "tap SIGN IN"));
		}

		/// <summary>
		/// Marks the branch closed and sets updatedAt one minute ahead of UTC now, in the server's
		/// millisecond ISO format. Callers restart with fresh: false before checking.
		/// </summary>
		static void CloseBranch(int id)
		{
			var file = Path.Combine(TestApp.Data, "Branches.json");
			var branches = JArray.Parse(File.ReadAllText(file));
			// First throws if no branch has that ID.
			var branch = branches.First(x => (int)x["ID"] == id);
			branch["isStoreOpen"] = false;
			branch["updatedAt"] = DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
			File.WriteAllText(file, branches.ToString());
		}

		/// <summary>
		/// Sorted ids, so the order in which the branches are returned does not matter.
		/// </summary>
		static int[] Serving(string buildingId) =>
			BranchHelper.GetServingBranches(buildingId).Select(x => x.ID).OrderBy(x => x).ToArray();

		/// <summary>Signs up Sam through the app; the app then asks for an address.</summary>
		static string SignUp() =>
			TestApp.Do("tap Not registered yet?", "pick 2 Mr", "type 3 Sam", "type 4 Tester", "type 6 501234567",
				"type 7 sam@example.com", "type 8 secret12", "type 10 secret12", "tap 15", "tap Next", "tap OK");

		/// <summary>Picks each field of a new address in its popup (a null branch: the only one) and types the number.</summary>
		static void Fill(string city, string area, string building, string branch, string number, bool villa = false)
		{
			TestApp.Do("tap City", "tap " + city, "tap Neighbourhood / Area", "tap " + area);
			if (villa)
				TestApp.Do("tap Villa");
			// A villa is placed by street or cluster, any other address by building name.
			TestApp.Do(villa ? "tap Street / Cluster" : "tap Building Name", "tap " + building);
			if (branch != null)
				TestApp.Do("tap Branch", "tap " + branch);
			// The number field is found by its placeholder, which differs for villas.
			TestApp.Do("type " + Number("Entry", villa ? "Villa Number" : "Apartment Number") + " " + number);
		}

		static void AddAddress(string city, string area, string building, string branch, string number, bool villa = false)
		{
			Fill(city, area, building, branch, number, villa);
			Assert.Contains("Address Saved", TestApp.Do("tap Confirm"));
			TestApp.Do("tap OK");
		}

		/// <summary>The number the screen gives the element of that kind with that placeholder or title.</summary>
		static int Number(string kind, string placeholder)
		{
			// For a screen line "[7] Entry: (Apartment Number" this returns 7. The placeholder is
			// escaped so characters such as '?' or '.' match literally.
			var match = Regex.Match(Phone.Phone.Screen, @"\[(\d+)\] " + kind + @": \(" + Regex.Escape(placeholder));
			// Fails with the kind and placeholder named, rather than with a parse error.
			Assert.True(match.Success, kind + " " + placeholder + " not on the screen");
			return int.Parse(match.Groups[1].Value);
		}
	}
}
