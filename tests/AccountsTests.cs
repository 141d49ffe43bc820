/*
 * Drives the account screens end to end through TestApp. Each test starts the app, seeds server
 * objects by writing JSON class files into TestApp.Data, and replays tap, type and pick commands.
 * It then checks the returned screen text, the server files read back with TestApp.Stored,
 * ParseUser.CurrentUser and the phone's local tables. The helpers build a user whose stored
 * password is a hex SHA-256 of the plain one, attach addresses to it, and cut the dialog part out
 * of a screen. Every test calls TestApp.Start before seeding, so the seeded files are the ones the
 * app reads afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using fenravio.Common.Utilities;
using fenravio.Models;
using fenravio.Models.Local;
using Newtonsoft.Json.Linq;
using Parse;
using Xunit;

namespace tests
{
	// Accounts (issue 4): log in, continue as guest, log out, reset password, register, edit the
	// profile, change the e-mail and the password.
	public class AccountsTests
	{
		/// <summary>
		/// Email is used as both username and e-mail of the seeded user, and Created fills both
		/// createdAt and updatedAt of every seeded object.
		/// </summary>
		const string Email = "sam@example.com", Password = "1234", Phone = "+971501234567", Created = "2024-01-01T00:00:00.000Z";

		/// <summary>
		/// Replaces the whole class file. To keep existing objects, callers read the array with
		/// TestApp.Stored, change it and write it back.
		/// </summary>
		static void Write(string className, JArray objects) =>
			File.WriteAllText(Path.Combine(TestApp.Data, className + ".json"), objects.ToString());

		// A user as the server keeps it (password stored hashed), after the first start.
		static string AddUser(string favorites = null)
		{
			// The current users are read first so the new one is appended and earlier objects stay
			// in the file.
			var users = TestApp.Stored("_User");
			// Each of the 32 SHA-256 bytes of the UTF-8 password becomes two lowercase hex digits,
			// giving a 64-character string.
			var hash = string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(Password)).Select(b => b.ToString("x2")));
			var user = new JObject
			{
				["objectId"] = "user000001", ["createdAt"] = Created, ["updatedAt"] = Created, ["username"] = Email, ["email"] = Email, ["_hashed_password"] = hash,
				["Designation"] = "Mr", ["FirstName"] = "Sam", ["LastName"] = "Stone", ["PhoneNumber"] = Phone,
			};
			// Favorites is a comma-separated list of product ids. With null the field is left out
			// rather than stored empty.
			if (favorites != null)
				user["Favorites"] = favorites;
			users.Add(user);
			Write("_User", users);
			// The fixed objectId lets callers pass the user straight to AddAddresses, as in
			// AddAddresses(AddUser(), n).
			return "user000001";
		}

		/// <summary>
		/// Writes exactly count addresses for the user, replacing the UserAddress file. A count of
		/// 0 writes an empty array, which is the no-address case of the routing test.
		/// </summary>
		static void AddAddresses(string userId, int count)
		{
			var addresses = new JArray();
			// For count 2 this gives address001 and address002 with apartment numbers "11" and
			// "12", all inactive.
			for (var i = 1; i <= count; i++)
				addresses.Add(new JObject
				{
					["objectId"] = "address00" + i, ["createdAt"] = Created, ["updatedAt"] = Created, ["UserID"] = userId, ["PhoneNumber"] = Phone, ["Address"] = "Marina",
					["AddressDescription"] = "Harbour View Tower", ["AddressLine3"] = "1" + i, ["IsActive"] = false,
					["BuildingId"] = "bdMarina1", ["ApartmentNumber"] = "1" + i, ["BranchId"] = 1,
				});
			Write("UserAddress", addresses);
		}

		/// <summary>
		/// Inputs 1 and 2 are the login fields. The defaults are the seeded user's correct
		/// credentials.
		/// </summary>
		static string SignIn(string email = Email, string password = Password) =>
			TestApp.Do("type 1 " + email, "type 2 " + password, "tap SIGN IN");

		// A guest on the home page signs in from the menu (Suggest Product asks for it) and comes
		// back to the home page of the guest's branch.
		static string SignInFromHome()
		{
			TestApp.Do("tap SKIP", "tap MenuIcon", "tap Suggest Product");
			return SignIn();
		}

		static string Dialog(string screen)
		{
			// Ordinal search for the dialog marker; the dialog is everything from it to the end. A
			// screen without a dialog yields "", so Assert.Contains on the result fails instead of
			// matching page text.
			var at = screen.IndexOf("== dialog ==", StringComparison.Ordinal);
			return at < 0 ? "" : screen.Substring(at);
		}

		[Fact]
		public void LogInStoresTheFavouritesAndOpensTheHomePage()
		{
			TestApp.Start();
			// Two favourites sit on the server user, and sign-in must copy them into the local
			// FavoritesClass table.
			AddUser("prd01,prd03");

			var screen = SignInFromHome();

			Assert.Contains("== BrowseCategoriesPage ==", screen);
			Assert.Equal(Email, ParseUser.CurrentUser.Username);
			// Sorted before comparing, so the order of the local rows does not matter.
			Assert.Equal(new[] { "prd01", "prd03" }, MyDevice.db.Table<FavoritesClass>().ToList().Select(f => f.productID).OrderBy(x => x));
			// The signed-in menu shows the name in capitals and offers LOG OUT.
			screen = TestApp.Do("tap MenuIcon");
			Assert.Contains("SAM STONE", screen);
			Assert.Contains("LOG OUT", screen);
		}

		[Fact]
		public void LogInWithAWrongPasswordOrUnknownUserShowsTheErrorAndStaysSignedOut()
		{
			TestApp.Start();
			AddUser();

			// A wrong password and an unknown e-mail must give the same message. OK closes the
			// dialog before the next attempt.
			foreach (var (email, password) in new[] { (Email, "9999"), ("nobody@example.com", Password) })
			{
				var screen = SignIn(email, password);
				Assert.Contains("== LoginPage ==", screen);
				Assert.Contains("Your username or password is incorrect", Dialog(screen));
				TestApp.Do("tap OK");
			}
			Assert.Null(ParseUser.CurrentUser);
			// Failed logins leave no session object on the server.
			Assert.Empty(TestApp.Stored("_Session"));
		}

		/// <summary>
		/// Login routing by saved addresses: 0 goes to EditAddressPage to add one, 2 goes to
		/// AvailableAddressPage to choose one.
		/// </summary>
		[Theory]
		[InlineData(0, "EditAddressPage")]
		[InlineData(2, "AvailableAddressPage")]
		public void LogInRoutesByTheSavedAddresses(int addresses, string page)
		{
			TestApp.Start();
			AddAddresses(AddUser(), addresses);

			var screen = SignIn();

			Assert.Contains("== " + page + " ==", screen);
			// The server's addresses are also copied into the phone's local table at login.
			Assert.Equal(addresses, AddressClassFunctions.GetAllAddresses().Count);
		}

		[Fact]
		public void LogOutEndsTheSessionAndALaterStartStaysSignedOut()
		{
			TestApp.Start();
			AddUser();
			SignInFromHome();

			var screen = TestApp.Do("tap MenuIcon", "tap LOG OUT");

			Assert.Contains("== LoginPage ==", screen);
			Assert.Null(ParseUser.CurrentUser);
			Assert.Empty(TestApp.Stored("_Session"));
			// After logging out, skipping as a guest shows SIGN IN in the menu again.
			Assert.Contains("SIGN IN", TestApp.Do("tap SKIP", "tap MenuIcon"));
			// Start(false) restarts without wiping storage, and the app must still open on the
			// login page.
			Assert.Contains("== LoginPage ==", TestApp.Start(false));
		}

		[Fact]
		public void ForgotPasswordSendsTheResetForAKnownEmailOnly()
		{
			TestApp.Start();
			AddUser();

			// An unknown e-mail gets an error dialog and no _PasswordReset object is stored.
			var screen = TestApp.Do("tap Forgot Password?", "type 1 nobody@example.com", "tap Reset");
			Assert.Contains("No account uses this e-mail address", Dialog(screen));
			Assert.Empty(TestApp.Stored("_PasswordReset"));

			screen = TestApp.Do("tap OK", "tap Forgot Password?", "type 1 " + Email, "tap Reset");
			Assert.Contains("We have sent you an e-mail", Dialog(screen));
			// A known e-mail stores exactly one reset record, carrying that address.
			Assert.Equal(Email, (string)TestApp.Stored("_PasswordReset").Single()["email"]);
		}

		[Fact]
		public void RegisterSignsUpTheUserAndGoesOnToTheAddressStep()
		{
			TestApp.Start();

			// Inputs by number: 2 title, 3 and 4 names, 5 country code, 6 phone, 7 e-mail, 8 and
			// 10 password and its confirmation. Tapping 15 gives the terms agreement the
			// validation asks for.
			var screen = TestApp.Do("tap Sign Up", "pick 2 Mrs", "type 3 ann", "type 4 lee", "pick 5 +971", "type 6 509876543",
				"type 7 ann@example.com", "type 8 1111", "type 10 1111", "tap 15", "tap Next");
			Assert.Contains("You have succesfully registered", Dialog(screen));
			screen = TestApp.Do("tap OK");

			Assert.Contains("== EditAddressPage ==", screen);
			var user = (JObject)TestApp.Stored("_User").Single();
			Assert.Equal("ann@example.com", (string)user["username"]);
			Assert.Equal("ann@example.com", (string)user["email"]);
			// Names are stored capitalised ("ann" becomes "Ann"), and the phone is the code joined
			// to the number: "+971" + "509876543".
			Assert.Equal("Mrs Ann Lee +971509876543", $"{user["Designation"]} {user["FirstName"]} {user["LastName"]} {user["PhoneNumber"]}");
			// A new user starts with 0 Points and IsPanelUser false.
			Assert.Equal(0, (int)user["Points"]);
			Assert.False((bool)user["IsPanelUser"]);
			Assert.Equal((string)user["objectId"], ParseUser.CurrentUser.ObjectId);
		}

		/// <summary>
		/// The birthDate commands run after the form and before Next, so callers can pick a date or
		/// pass none. Single() assumes no user existed before the sign-up.
		/// </summary>
		static JObject Register(string email, params string[] birthDate)
		{
			TestApp.Do("tap Sign Up", "pick 2 Ms", "type 3 nadia", "type 4 haddad", "pick 5 +971", "type 6 509876543", "type 7 " + email, "type 8 1111", "type 10 1111");
			TestApp.Do(birthDate);
			Assert.Contains("You have succesfully registered", Dialog(TestApp.Do("tap 15", "tap Next")));
			TestApp.Do("tap OK");
			return (JObject)TestApp.Stored("_User").Single();
		}

		[Fact]
		public void RegisterKeepsTheBirthDayPickedBeforeMonthAndYear()
		{
			TestApp.Start();
			// Day % 28 + 1 lies in 1..28, so it is valid in March, and it never equals today's
			// day. For example, 5 gives 6, 28 gives 1 and 31 gives 4.
			var day = MyDevice.DubaiDateTimeNow.Day % 28 + 1; // not today's day

			// The day is picked before month and year, and it must survive the later picks.
			var user = Register("nadia@example.com", "pick 12 " + day, "pick 13 Mar", "pick 14 1990");

			// A Parse date is stored as an object whose "iso" field holds the value.
			Assert.Equal(new DateTime(1990, 3, day), (DateTime)user["BirthDate"]["iso"]);
		}

		[Fact]
		public void RegisterStoresTheEmailInLowercaseAndItSignsIn()
		{
			TestApp.Start();

			var user = Register("Nadia.H@Example.com");
			// Mixed-case input is stored lowercase in both username and email.
			Assert.Equal("nadia.h@example.com nadia.h@example.com", $"{user["username"]} {user["email"]}");

			// Logging out and restarting with storage kept shows the lowercase address signs in
			// with the chosen password.
			ParseUser.LogOutAsync().Wait();
			TestApp.Start(false);
			Assert.DoesNotContain("== dialog ==", SignIn("nadia.h@example.com", "1111"));
			Assert.Equal("nadia.h@example.com", ParseUser.CurrentUser.Username);
		}

		[Fact]
		public void RegistrationChecksEachMistakeBeforeSigningUp()
		{
			TestApp.Start();
			AddUser();
			TestApp.Do("tap Sign Up");

			// Each step adds commands on top of the form state left by the steps before, so the
			// order matters. Title, first name, password match, phone, terms, duplicate e-mail,
			// duplicate phone and e-mail format each fail once. The duplicate phone is the seeded
			// user's number without its +971 code.
			var steps = new[]
			{
				(new[] { "tap Next" }, "Please enter title!"),
				(new[] { "pick 2 Ms", "tap Next" }, "Please enter First Name"),
				(new[] { "type 3 ann", "type 4 lee", "pick 5 +971", "type 6 12345", "type 7 ann@example.com", "type 8 1111", "type 10 2222", "tap Next" },
					"Your password doesn't match"),
				(new[] { "type 10 1111", "tap Next" }, "Please check your phone number!"),
				(new[] { "type 6 509876543", "tap Next" }, "agree to our terms of use"),
				(new[] { "tap 15", "type 7 " + Email, "tap Next" }, $"A user with '{Email}' email already exists!"),
				(new[] { "type 7 ann@example.com", "type 6 501234567", "tap Next" }, "A user with '501234567' phone number already exists!"),
				(new[] { "type 6 509876543", "type 7 ann@example", "tap Next" }, "ann@example is not a valid e-mail address!"),
			};
			foreach (var (commands, alert) in steps)
			{
				Assert.Contains(alert, Dialog(TestApp.Do(commands)));
				TestApp.Do("tap OK");
			}

			// After all the refusals only the seeded user exists and nobody is signed in.
			Assert.Single(TestApp.Stored("_User"));
			Assert.Null(ParseUser.CurrentUser);
		}

		[Fact]
		public void EditProfileSavesTheUserAndThePhoneOfItsAddresses()
		{
			TestApp.Start();
			// One address is seeded so the phone change can be checked on it too.
			AddAddresses(AddUser(), 1);
			SignInFromHome();
			TestApp.Do("tap MenuIcon", "tap My Profile", "tap EDIT PROFILE");

			// "55" is refused as a phone number before anything is saved.
			Assert.Contains("Please check your phone number!", Dialog(TestApp.Do("type 6 55", "tap Save")));
			var screen = TestApp.Do("tap OK", "type 3 samuel", "type 6 559998877", "tap Save");

			Assert.Contains("== SettingsPage ==", screen);
			Assert.Contains("Mr Samuel Stone", screen);
			var user = TestApp.Stored("_User").Single();
			// The new phone is saved with its code on the user, on the server address and on the
			// local address.
			Assert.Equal("Samuel +971559998877", $"{user["FirstName"]} {user["PhoneNumber"]}");
			Assert.Equal("+971559998877", (string)TestApp.Stored("UserAddress").Single()["PhoneNumber"]);
			Assert.Equal("+971559998877", AddressClassFunctions.GetAllAddresses().Single().PhoneNumber);
		}

		[Theory]
		[InlineData("de-DE", "Mär")]
		[InlineData("zh-CN", "三月")]
		public void EditProfileShowsTheStoredBirthDateInThePhonesLanguage(string culture, string march)
		{
			// The thread culture is saved and restored in finally, even when an assert fails, so
			// later tests run under the culture they had.
			var before = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo(culture);
			try
			{
				TestApp.Start();
				AddUser();
				var users = TestApp.Stored("_User");
				// A Parse date object for 15 March, written straight into the stored user before
				// signing in.
				users[0]["BirthDate"] = new JObject { ["__type"] = "Date", ["iso"] = "1990-03-15T00:00:00.000Z" };
				Write("_User", users);
				SignInFromHome();

				var screen = TestApp.Do("tap MenuIcon", "tap My Profile", "tap EDIT PROFILE");
				// The trailing space makes the match end at the picker's value, so "15" cannot
				// match a longer text.
				Assert.Contains("Picker: (Day) 15 ", screen);
				Assert.Contains("Picker: (Month) " + march + " ", screen);
			}
			finally
			{
				CultureInfo.CurrentCulture = before;
			}
		}

		[Fact]
		public void ChangeEmailChecksThePasswordAndTheNewEmailSignsIn()
		{
			TestApp.Start();
			AddUser();
			// An older account whose e-mail is not its username.
			var users = TestApp.Stored("_User");
			// A second account whose username differs from its e-mail; its e-mail address is then
			// offered as the new one.
			users.Add(new JObject { ["objectId"] = "user000002", ["createdAt"] = Created, ["updatedAt"] = Created, ["username"] = "sam.old", ["email"] = "old@example.com" });
			Write("_User", users);
			SignInFromHome();
			TestApp.Do("tap MenuIcon", "tap My Profile", "tap CHANGE EMAIL");

			// A wrong current password is refused before the e-mail is changed.
			Assert.Contains("Your password is incorrect", Dialog(TestApp.Do("type 2 sammy@example.com", "type 3 0000", "tap Save")));
			// An address that another account already uses as its e-mail cannot be taken.
			Assert.Contains("could not be updated", Dialog(TestApp.Do("tap OK", "type 2 old@example.com", "type 3 " + Password, "tap Save")));
			// A space the keyboard put before the address is not saved.
			Assert.Contains("Your email address is updated!", Dialog(TestApp.Do("tap OK", "type 2  sammy@example.com", "tap Save")));
			var screen = TestApp.Do("tap OK");
			Assert.Contains("Edit My Profile", screen);

			// After logging out, the old e-mail no longer signs in and the new one does.
			TestApp.Do("tap Back", "tap MenuIcon", "tap LOG OUT");
			Assert.Contains("Your username or password is incorrect", Dialog(SignIn()));
			TestApp.Do("tap OK");
			Assert.DoesNotContain("== dialog ==", SignIn("sammy@example.com"));
			Assert.Equal("sammy@example.com", ParseUser.CurrentUser.Email);
		}

		[Fact]
		public void ChangePasswordChecksTheCurrentOneAndTheNewOneSignsIn()
		{
			TestApp.Start();
			AddUser();
			SignInFromHome();
			TestApp.Do("tap MenuIcon", "tap My Profile", "tap CHANGE PASSWORD");

			// The fields persist between steps. Typing 5678 into input 5 next makes the
			// confirmation match, leaving only the wrong current password to fail.
			Assert.Contains("Your password doesn't match", Dialog(TestApp.Do("type 2 " + Password, "type 3 5678", "type 5 5679", "tap Save")));
			Assert.Contains("Your password is incorrect", Dialog(TestApp.Do("tap OK", "type 2 0000", "type 5 5678", "tap Save")));
			Assert.Contains("Your password is updated!", Dialog(TestApp.Do("tap OK", "type 2 " + Password, "tap Save")));

			TestApp.Do("tap OK", "tap Back", "tap MenuIcon", "tap LOG OUT");
			Assert.Contains("Your username or password is incorrect", Dialog(SignIn()));
			TestApp.Do("tap OK");
			// Only the new password signs in after the change.
			Assert.DoesNotContain("== dialog ==", SignIn(Email, "5678"));
			Assert.NotNull(ParseUser.CurrentUser);
		}
	}
}
