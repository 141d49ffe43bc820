// Stand-in for the Parse SDK and server: ParseUser (sign-up, log-in, log-out, current user,
// password reset) and ParseSession. The current user is kept in the phone's storage folder as
// parse_current_user.json {"objectId", "sessionToken"} and reloaded from the data folder on first
// access.
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Parse
{
	public class ParseUser : ParseObject
	{
		static ParseUser current;
		static string currentKey;
		string password;

		public ParseUser() : base("_User")
		{
		}

		internal string SessionToken { get; set; }

		public string Username
		{
			get { return ContainsKey("username") ? Get<string>("username") : null; }
			set { this["username"] = value; }
		}

		public string Email
		{
			get { return ContainsKey("email") ? Get<string>("email") : null; }
			set { this["email"] = value; }
		}

		public string Password
		{
			set { password = value; }
		}

		public static ParseQuery<ParseUser> Query
		{
			get { return new ParseQuery<ParseUser>("_User"); }
		}

		static string CurrentFile
		{
			get { return Path.Combine(global::Phone.Phone.StorageFolder, "parse_current_user.json"); }
		}

		public static ParseUser CurrentUser
		{
			get
			{
				lock (LocalServer.Lock)
				{
					// Reloaded when the phone's storage or the data folder changes (a fresh start).
					var file = CurrentFile;
					if (currentKey != file + "|" + LocalServer.DataFolder)
					{
						currentKey = file + "|" + LocalServer.DataFolder;
						current = null;
						if (File.Exists(file))
						{
							var saved = JObject.Parse(File.ReadAllText(file));
							current = new ParseUser { ObjectId = (string)saved["objectId"], SessionToken = (string)saved["sessionToken"] };
							var raw = LocalServer.Find("_User", current.ObjectId);
							if (raw != null)
								LocalServer.Fill(current, raw, LocalServer.Resolve);
						}
					}
					return current;
				}
			}
		}

		static void SetCurrentUser(ParseUser user)
		{
			var file = CurrentFile;
			current = user;
			currentKey = file + "|" + LocalServer.DataFolder;
			if (user == null)
				File.Delete(file);
			else
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllText(file, new JObject { ["objectId"] = user.ObjectId, ["sessionToken"] = user.SessionToken }.ToString());
			}
		}

		// A new login: a _Session object, and this user becomes the current user.
		void StartSession()
		{
			SessionToken = "r:" + System.Guid.NewGuid().ToString("N");
			var session = new ParseSession();
			session["sessionToken"] = SessionToken;
			session["user"] = this;
			session.Save();
			SetCurrentUser(this);
		}

		internal override void CheckSave(System.Collections.Generic.List<JObject> objects)
		{
			var others = objects.Where(o => (string)o["objectId"] != ObjectId).ToList();
			if (Dirty.Contains("username") && others.Any(o => (string)o["username"] == Username))
				throw new ParseException(ParseException.ErrorCode.UsernameTaken, "Account already exists for this username.");
			if (Dirty.Contains("email") && Email != null && others.Any(o => (string)o["email"] == Email))
				throw new ParseException(ParseException.ErrorCode.EmailTaken, "Account already exists for this email address.");
		}

		internal override void WriteSave(JObject raw)
		{
			if (password != null)
				raw["_hashed_password"] = LocalServer.Hash(password);
			password = null;
		}

		public async Task SignUpAsync()
		{
			if (string.IsNullOrEmpty(Username))
				throw new ParseException(ParseException.ErrorCode.UsernameMissing, "Cannot sign up user with an empty name.");
			if (string.IsNullOrEmpty(password))
				throw new ParseException(ParseException.ErrorCode.PasswordMissing, "Cannot sign up user with an empty password.");
			lock (LocalServer.Lock)
			{
				Save();
				StartSession();
			}
		}

		public static async Task<ParseUser> LogInAsync(string username, string password)
		{
			lock (LocalServer.Lock)
			{
				var hash = LocalServer.Hash(password);
				// A null username matches no user here and gives ObjectNotFound, where the Parse
				// server answers UsernameMissing.
				var raw = LocalServer.Load("_User").FirstOrDefault(o => username != null && (string)o["username"] == username && (string)o["_hashed_password"] == hash)
					?? throw new ParseException(ParseException.ErrorCode.ObjectNotFound, "Invalid username/password.");
				var user = (ParseUser)LocalServer.ToObject("_User", raw, LocalServer.Resolve);
				user.StartSession();
				return user;
			}
		}

		public static async Task LogOutAsync()
		{
			lock (LocalServer.Lock)
			{
				var token = CurrentUser?.SessionToken;
				if (token != null)
				{
					var sessions = LocalServer.Load("_Session");
					sessions.RemoveAll(o => (string)o["sessionToken"] == token);
					LocalServer.Store("_Session", sessions);
				}
				SetCurrentUser(null);
			}
		}

		public static async Task RequestPasswordResetAsync(string email)
		{
			lock (LocalServer.Lock)
			{
				// A null email matches no user here and gives EmailNotFound, where the Parse
				// server answers EmailMissing.
				var raw = LocalServer.Load("_User").FirstOrDefault(o => email != null && (string)o["email"] == email)
					?? throw new ParseException(ParseException.ErrorCode.EmailNotFound, "No user found with email " + email + ".");
				// This stub records the request as a stored _PasswordReset object and sends no
				// email, unlike the Parse server, which mails a reset link.
				var request = new ParseObject("_PasswordReset");
				request["email"] = email;
				request["user"] = LocalServer.Stub("_User", (string)raw["objectId"]);
				request.Save();
			}
		}

		// A logged-in user whose session no longer exists cannot be fetched.
		internal override void Fetch()
		{
			lock (LocalServer.Lock)
			{
				if (SessionToken != null && !LocalServer.Load("_Session").Any(o => (string)o["sessionToken"] == SessionToken))
					throw new ParseException(ParseException.ErrorCode.InvalidSessionToken, "Invalid session token.");
				base.Fetch();
			}
		}
	}

	public class ParseSession : ParseObject
	{
		public ParseSession() : base("_Session")
		{
		}

		public static async Task<ParseSession> GetCurrentSessionAsync()
		{
			lock (LocalServer.Lock)
			{
				var token = ParseUser.CurrentUser?.SessionToken;
				if (token == null)
					return null;
				var raw = LocalServer.Load("_Session").FirstOrDefault(o => (string)o["sessionToken"] == token)
					?? throw new ParseException(ParseException.ErrorCode.InvalidSessionToken, "Invalid session token.");
				return (ParseSession)LocalServer.ToObject("_Session", raw, LocalServer.Stub);
			}
		}
	}
}
