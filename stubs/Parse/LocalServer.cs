// Stand-in for the Parse SDK and server: the server side. Objects are kept as JSON in a data
// folder on this machine and every SDK call reads and writes them here, under one lock.
//
// Data folder: env PARSE_DATA, default <temp>/fenravio-parse. One file per class, <Class>.json,
// holding an array of objects:
//   { "objectId": "ab12CD34ef", "createdAt": "2024-01-01T00:00:00.000Z",
//     "updatedAt": "2024-01-01T00:00:00.000Z", "<field>": <value>, ... }
// Field values: JSON numbers, strings, bools, null, arrays and objects, plus
//   dates    {"__type": "Date", "iso": "2024-01-01T00:00:00.000Z"}
//   pointers {"__type": "Pointer", "className": "_User", "objectId": "ab12CD34ef"}
// Users (_User) keep "username", "email" and "_hashed_password" (SHA256, hex; never returned),
// logins are _Session objects {"sessionToken", "user": pointer}, and password-reset requests are
// _PasswordReset objects {"email", "user": pointer}.
//
// Seed: when the data folder holds no class file, it is filled from seed.json (embedded resource
// "Parse.seed.json", from stubs/Parse/seed.json). Its format is a JSON object mapping a class name
// to an array of objects in the stored format above; "objectId" may be left out (a new one is made,
// so give it when other objects point at this one), "createdAt"/"updatedAt" (ISO strings or Date
// objects) may be left out (seed time), and _User objects may give a plain "password", which is stored hashed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Parse
{
	internal static class LocalServer
	{
		internal static readonly object Lock = new object();
		static readonly Random random = new Random();

		internal static string DataFolder
		{
			get
			{
				var folder = Environment.GetEnvironmentVariable("PARSE_DATA");
				return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "fenravio-parse") : folder;
			}
		}

		// The objects of a class (call inside the lock).
		internal static List<JObject> Load(string className)
		{
			var folder = DataFolder;
			Directory.CreateDirectory(folder);
			if (Directory.GetFiles(folder, "*.json").Length == 0)
				Seed(folder);
			var file = Path.Combine(folder, className + ".json");
			return File.Exists(file) ? ReadJson(File.ReadAllText(file)).Children<JObject>().ToList() : new List<JObject>();
		}

		internal static void Store(string className, List<JObject> objects)
		{
			File.WriteAllText(Path.Combine(DataFolder, className + ".json"), new JArray(objects).ToString(Formatting.Indented));
		}

		internal static JObject Find(string className, string objectId)
		{
			return Load(className).FirstOrDefault(o => (string)o["objectId"] == objectId);
		}

		static void Seed(string folder)
		{
			JObject seed;
			using (var stream = typeof(LocalServer).Assembly.GetManifestResourceStream("Parse.seed.json"))
			using (var reader = new StreamReader(stream))
				seed = (JObject)ReadJson(reader.ReadToEnd());
			var now = Iso(DateTime.UtcNow);
			foreach (var cls in seed.Properties())
			{
				var list = new List<JObject>();
				foreach (JObject o in cls.Value)
				{
					var raw = (JObject)o.DeepClone();
					raw["objectId"] = raw["objectId"] ?? NewId(list);
					raw["createdAt"] = (raw["createdAt"] as JObject)?["iso"] ?? raw["createdAt"] ?? now;
					raw["updatedAt"] = (raw["updatedAt"] as JObject)?["iso"] ?? raw["updatedAt"] ?? raw["createdAt"];
					if (raw["password"] != null)
					{
						raw["_hashed_password"] = Hash((string)raw["password"]);
						raw.Remove("password");
					}
					list.Add(raw);
				}
				File.WriteAllText(Path.Combine(folder, cls.Name + ".json"), new JArray(list).ToString(Formatting.Indented));
			}
		}

		static JToken ReadJson(string text)
		{
			using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
				return JToken.ReadFrom(reader);
		}

		internal static string NewId(List<JObject> existing)
		{
			const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
			string id;
			do
				id = new string(Enumerable.Range(0, 10).Select(_ => chars[random.Next(chars.Length)]).ToArray());
			while (existing.Any(o => (string)o["objectId"] == id));
			return id;
		}

		internal static string Hash(string password)
		{
			using (var sha = SHA256.Create())
				return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? "")).Select(b => b.ToString("x2")));
		}

		internal static string Iso(DateTime date)
		{
			return (date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
		}

		internal static DateTime ParseDate(string iso)
		{
			return DateTime.Parse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
		}

		// .NET value -> stored JSON.
		internal static JToken Encode(object value)
		{
			switch (value)
			{
				case null:
					return JValue.CreateNull();
				case DateTime date:
					return new JObject { ["__type"] = "Date", ["iso"] = Iso(date) };
				case ParseObject pointer:
					return new JObject { ["__type"] = "Pointer", ["className"] = pointer.ClassName, ["objectId"] = pointer.ObjectId };
				case string text:
					return new JValue(text);
				case IDictionary dictionary:
					var result = new JObject();
					foreach (DictionaryEntry entry in dictionary)
						result[entry.Key.ToString()] = Encode(entry.Value);
					return result;
				case IEnumerable list:
					return new JArray(list.Cast<object>().Select(Encode));
				default:
					return value.GetType().IsPrimitive || value is decimal ? new JValue(value) : JToken.FromObject(value);
			}
		}

		// Stored JSON -> .NET value: long, double, string, bool, DateTime (UTC), List<object>,
		// Dictionary<string, object>, and pointers through the given function.
		internal static object Decode(JToken token, Func<string, string, ParseObject> pointer)
		{
			switch (token.Type)
			{
				case JTokenType.Object:
					var o = (JObject)token;
					var type = (string)o["__type"];
					if (type == "Date")
						return ParseDate((string)o["iso"]);
					if (type == "Pointer")
						return pointer((string)o["className"], (string)o["objectId"]);
					return o.Properties().ToDictionary(p => p.Name, p => Decode(p.Value, pointer));
				case JTokenType.Array:
					return token.Select(t => Decode(t, pointer)).ToList();
				case JTokenType.Integer:
					return (long)token;
				case JTokenType.Float:
					return (double)token;
				case JTokenType.Null:
				case JTokenType.Undefined:
					return null;
				default:
					return ((JValue)token).Value;
			}
		}

		internal static ParseObject Stub(string className, string objectId)
		{
			var result = ParseObject.Create(className);
			result.ObjectId = objectId;
			return result;
		}

		// Pointers of fetched objects come with their data (one level deep).
		internal static ParseObject Resolve(string className, string objectId)
		{
			var raw = Find(className, objectId);
			return raw == null ? Stub(className, objectId) : ToObject(className, raw, Stub);
		}

		internal static ParseObject ToObject(string className, JObject raw, Func<string, string, ParseObject> pointer)
		{
			var result = ParseObject.Create(className);
			Fill(result, raw, pointer);
			return result;
		}

		internal static void Fill(ParseObject target, JObject raw, Func<string, string, ParseObject> pointer)
		{
			target.Fields.Clear();
			target.Dirty.Clear();
			foreach (var property in raw.Properties())
			{
				switch (property.Name)
				{
					case "objectId":
						target.ObjectId = (string)property.Value;
						break;
					case "createdAt":
						target.CreatedAt = ParseDate((string)property.Value);
						break;
					case "updatedAt":
						target.UpdatedAt = ParseDate((string)property.Value);
						break;
					case "_hashed_password":
						break;
					default:
						target.Fields[property.Name] = Decode(property.Value, pointer);
						break;
				}
			}
		}

		// Get<T>: the stored value as the caller asks for it.
		internal static T Convert<T>(object value)
		{
			if (value is T same)
				return same;
			if (value == null)
				return default(T);
			var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
				return (T)System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			return Encode(value).ToObject<T>();
		}
	}
}
