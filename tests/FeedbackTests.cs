/*
 * Drives the app's suggestion and feedback flows through TestApp's text commands. Each test checks
 * both the rendered screen text and the rows that TestApp.Stored reads back from the server's data
 * folder. SignIn first writes a user row to the _User file and then runs the sign-in commands, so
 * the server already knows that user. Push notifications come in as notify commands carrying a
 * JSON payload, and the subject in additionalData picks a fixed alert, a plain title-and-body
 * notice or the feedback form.
 */
using System;
using System.IO;
using System.Linq;
using Com.OneSignal.Abstractions;
using fenravio;
using Newtonsoft.Json.Linq;
using Parse;
using Xunit;

namespace tests
{
	public class FeedbackTests
	{
		/// <summary>
		/// A notify command whose subject asks for the feedback form. It appears as a popup only
		/// for a signed-in user whose prompt count and last prompt date still allow a prompt.
		/// </summary>
		const string Delivered = "notify {\"title\":\"Order\",\"body\":\"Delivered\",\"additionalData\":{\"subject\":\"@status_changed_to_delivered\"}}";

		/// <summary>Starts the app, puts a user on the server, gives the phone an active branch and signs in,
		/// which lands on the home page.</summary>
		static void SignIn()
		{
			TestApp.Start();
			// The whole _User class is read, a row is added, and the full array is written back,
			// because the file holds every row of the class as one JSON array.
			var users = TestApp.Stored("_User");
			users.Add(new JObject
			{
				["objectId"] = "user000001", ["username"] = "sam@example.com", ["email"] = "sam@example.com", ["FirstName"] = "Sam",
				["_hashed_password"] = "3decc521dea555054132d8bdcae9a03238fc314f0172d7832924e9289c1c7204", // "secret12"
				["createdAt"] = "2026-01-01T00:00:00.000Z", ["updatedAt"] = "2026-01-01T00:00:00.000Z"
			});
			File.WriteAllText(Path.Combine(TestApp.Data, "_User.json"), users.ToString());
			// The active branch is set on the phone before signing in, so the sign-in flow ends on
			// BrowseCategoriesPage, which the assert checks.
			fenravio.Models.Local.UserClassFunctions.AddActiveBranchToUser(1);
			Assert.Contains("BrowseCategoriesPage", TestApp.Do("type 1 sam@example.com", "type 2 secret12", "tap SIGN IN"));
		}

		/// <summary>
		/// Reads the objectId inside the User pointer of a stored row, to check which user a
		/// suggestion or feedback belongs to.
		/// </summary>
		static string UserOf(JToken o) => (string)o["User"]["objectId"];

		[Fact]
		public void ASuggestionIsStoredAndABlankOneIsNot()
		{
			SignIn();

			// Sending with the field empty is ignored: no dialog shows and nothing is written to
			// SuggestedProducts.
			var screen = TestApp.Do("tap 1", "tap Suggest Product", "tap Send");
			Assert.DoesNotContain("dialog", screen);
			Assert.Empty(TestApp.Stored("SuggestedProducts"));

			screen = TestApp.Do("tap Suggest Product", "type 1 Mango juice", "tap Send");
			Assert.Contains("Your suggestion has been sent.", screen);
			var suggestion = TestApp.Stored("SuggestedProducts").Single();
			// A new suggestion is stored with State 0 and Type 0 and points at the signed-in user.
			Assert.Equal(("Mango juice", 0, 0, "user000001"), ((string)suggestion["Suggestion"], (int)suggestion["State"], (int)suggestion["Type"], UserOf(suggestion)));
		}

		[Fact]
		public void FeedbackNeedsAStarIsStoredAndGoodFeedbackAsksForAStoreReview()
		{
			SignIn();

			// Sending with no star selected is refused with the rating alert before anything is
			// stored.
			var screen = TestApp.Do("tap 1", "tap Feedback", "tap Send");
			Assert.Contains("Please leave a rating for us.", screen);

			// tap 4 gives four stars, which is enough for the store-review question; the stored
			// row keeps the rating, the comment and the user pointer.
			screen = TestApp.Do("tap Ok", "tap 4", "type 6 Quick delivery", "tap Send");
			Assert.Contains("Would you like to rate us", screen);
			var feedback = TestApp.Stored("Feedback").Single();
			Assert.Equal((4, "Quick delivery", "user000001"), ((int)feedback["Rating"], (string)feedback["Comment"], UserOf(feedback)));

			TestApp.Do("tap Yes");
			// Answering yes only writes a store-review entry to the phone log, which the assert
			// reads.
			Assert.Contains("[store review]", Phone.Phone.Log.ToString());
		}

		[Fact]
		public void PushNotificationsShowTheirAlertOrTheFeedbackForm()
		{
			SignIn();

			// The @service_order_ready subject shows a fixed alert text and ignores the payload's
			// own body.
			Assert.Contains("Your laundry order is ready to drop off!", TestApp.Do("notify {\"title\":\"Laundry\",\"body\":\"x\",\"additionalData\":{\"subject\":\"@service_order_ready\"}}"));
			// A subject the app does not recognise shows the payload's title and body as two
			// labels.
			var screen = TestApp.Do("tap OK", "notify {\"title\":\"Hi\",\"body\":\"Order sent\",\"additionalData\":{\"subject\":\"other\"}}");
			Assert.Contains("Label: Hi", screen);
			Assert.Contains("Label: Order sent", screen);

			// Three stars are not enough for the store review.
			Assert.Contains("popup FeedbackFormPopUpView", TestApp.Do("tap OK", Delivered));
			screen = TestApp.Do("tap 3", "tap Send");
			Assert.Contains("Thank you for your feedback.", screen);
			Assert.Equal(3, (int)TestApp.Stored("Feedback").Single()["Rating"]);
			// Showing the form counts as one prompt on the user row, and the prompt limits checked
			// in the last test read this count.
			Assert.Equal(1, (int)TestApp.Stored("_User").Single()["FeedbackPromptsCount"]);

			// Calling the notification handler directly writes the title and body to the phone log
			// as "title: body".
			OneSignal_Definitions.HandleNotification(new OSNotification { payload = new OSNotificationPayload { title = "Hi", body = "Order sent" } });
			Assert.Contains("] Hi: Order sent", Phone.Phone.Log.ToString());
		}

		[Fact]
		public void SignedOutUsersAreSentToLoginAndGetNoFeedbackPrompt()
		{
			TestApp.Start();

			// With no user signed in, both menu entries send the user to LoginPage, and the
			// Delivered payload raises no popup.
			Assert.Contains("LoginPage", TestApp.Do("tap SKIP", "tap 1", "tap Suggest Product"));
			Assert.Contains("LoginPage", TestApp.Do("tap SKIP", "tap 1", "tap Feedback"));
			Assert.DoesNotContain("popup", TestApp.Do(Delivered));
		}

		[Fact]
		public void TheFeedbackPromptFollowsTheCountAndTheOffsetOfTheSettings()
		{
			SignIn();
			// The limits are set on the in-memory current user without a save, right before each
			// notify that reads them.
			var user = ParseUser.CurrentUser;

			// Settings: at most 3 prompts, at least 2 days apart.
			user["FeedbackPromptsCount"] = 3;
			Assert.DoesNotContain("popup", TestApp.Do(Delivered));

			// With 2 of the 3 prompts used, a prompt one day ago is still inside the 2-day gap and
			// blocks the form; a prompt three days ago is outside it, so the form shows.
			user["FeedbackPromptsCount"] = 2;
			user["LastFeedbackPromptDate"] = DateTime.UtcNow.AddDays(-1);
			Assert.DoesNotContain("popup", TestApp.Do(Delivered));

			user["LastFeedbackPromptDate"] = DateTime.UtcNow.AddDays(-3);
			Assert.Contains("popup FeedbackFormPopUpView", TestApp.Do(Delivered));
		}
	}
}
