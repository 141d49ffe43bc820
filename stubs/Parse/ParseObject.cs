// Stand-in for the Parse SDK and server: ParseObject (fields, Get<T>, save, delete, fetch) working
// on the data folder through LocalServer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Parse
{
	public class ParseObject : IEnumerable<KeyValuePair<string, object>>
	{
		internal readonly Dictionary<string, object> Fields = new Dictionary<string, object>();
		internal readonly HashSet<string> Dirty = new HashSet<string>();

		public ParseObject(string className)
		{
			ClassName = className;
		}

		internal string ClassName { get; }

		public string ObjectId { get; internal set; }

		public DateTime? CreatedAt { get; internal set; }

		public DateTime? UpdatedAt { get; internal set; }

		public object this[string key]
		{
			get { return Fields[key]; }
			set
			{
				Fields[key] = value;
				Dirty.Add(key);
			}
		}

		public void Add(string key, object value)
		{
			this[key] = value;
		}

		public bool ContainsKey(string key)
		{
			return Fields.ContainsKey(key);
		}

		// True while a set value has not been saved yet (a failed save leaves it so).
		public bool IsKeyDirty(string key)
		{
			return Dirty.Contains(key);
		}

		public T Get<T>(string key)
		{
			return LocalServer.Convert<T>(Fields[key]);
		}

		public static ParseQuery<ParseObject> GetQuery(string className)
		{
			return new ParseQuery<ParseObject>(className);
		}

		internal static ParseObject Create(string className)
		{
			switch (className)
			{
				case "_User":
					return new ParseUser();
				case "_Session":
					return new ParseSession();
				default:
					return new ParseObject(className);
			}
		}

		/// <summary>
		/// The save runs at once on the caller's thread under the lock, so the returned task is
		/// already complete; the Parse SDK sends the save to the server and completes later.
		/// </summary>
		public async Task SaveAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			cancellationToken.ThrowIfCancellationRequested();
			Save();
		}

		// Writes the changed fields; a new object gets an objectId and createdAt, every save updatedAt.
		internal void Save()
		{
			lock (LocalServer.Lock)
			{
				var objects = LocalServer.Load(ClassName);
				CheckSave(objects);
				var now = LocalServer.Iso(DateTime.UtcNow);
				JObject raw;
				if (ObjectId == null)
				{
					raw = new JObject { ["objectId"] = LocalServer.NewId(objects), ["createdAt"] = now };
					objects.Add(raw);
				}
				else
				{
					raw = objects.FirstOrDefault(o => (string)o["objectId"] == ObjectId)
						?? throw new ParseException(ParseException.ErrorCode.ObjectNotFound, "Object not found.");
				}
				foreach (var key in Dirty)
					raw[key] = LocalServer.Encode(Fields[key]);
				raw["updatedAt"] = now;
				WriteSave(raw);
				LocalServer.Store(ClassName, objects);
				ObjectId = (string)raw["objectId"];
				CreatedAt = LocalServer.ParseDate((string)raw["createdAt"]);
				UpdatedAt = LocalServer.ParseDate(now);
				Dirty.Clear();
			}
		}

		internal virtual void CheckSave(List<JObject> objects)
		{
		}

		internal virtual void WriteSave(JObject raw)
		{
		}

		/// <summary>
		/// Deleting an object that is no longer stored does nothing in this stub, unlike the Parse
		/// server, which answers ObjectNotFound.
		/// </summary>
		public async Task DeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			cancellationToken.ThrowIfCancellationRequested();
			lock (LocalServer.Lock)
			{
				var objects = LocalServer.Load(ClassName);
				objects.RemoveAll(o => (string)o["objectId"] == ObjectId);
				LocalServer.Store(ClassName, objects);
			}
		}

		// Re-reads the object from the data folder.
		internal virtual void Fetch()
		{
			lock (LocalServer.Lock)
			{
				var raw = LocalServer.Find(ClassName, ObjectId)
					?? throw new ParseException(ParseException.ErrorCode.ObjectNotFound, "Object not found.");
				LocalServer.Fill(this, raw, LocalServer.Resolve);
			}
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			return Fields.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public static class ParseExtensions
	{
		public static async Task<T> FetchAsync<T>(this T obj) where T : ParseObject
		{
			obj.Fetch();
			return obj;
		}
	}
}
