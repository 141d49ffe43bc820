// Stand-in for the Parse SDK and server: ParseQuery<T>, computed on the stored objects of one class.
// Queries are immutable: every call returns a new query. Without Limit the server returns at most
// 100 objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Parse
{
	public class ParseQuery<T> where T : ParseObject
	{
		readonly string className;
		List<Func<JObject, bool>> filters = new List<Func<JObject, bool>>();
		List<string> orders = new List<string>();
		int skip;
		int limit = 100;

		public ParseQuery(string className)
		{
			this.className = className;
		}

		ParseQuery<T> With(Action<ParseQuery<T>> change)
		{
			var query = (ParseQuery<T>)MemberwiseClone();
			query.filters = new List<Func<JObject, bool>>(filters);
			query.orders = new List<string>(orders);
			change(query);
			return query;
		}

		public ParseQuery<T> WhereEqualTo(string key, object value)
		{
			return With(q => q.filters.Add(raw => Compare(Value(raw, key), value) == 0));
		}

		// A null bound (nothing synced yet) does not restrict the query.
		public ParseQuery<T> WhereGreaterThan(string key, object value)
		{
			return With(q => q.filters.Add(raw => value == null || Compare(Value(raw, key), value) > 0));
		}

		public ParseQuery<T> WhereContainedIn<TIn>(string key, IEnumerable<TIn> values)
		{
			var list = values.Cast<object>().ToList();
			return With(q => q.filters.Add(raw => list.Any(v => Compare(Value(raw, key), v) == 0)));
		}

		public ParseQuery<T> WhereExists(string key)
		{
			return With(q => q.filters.Add(raw => raw[key] != null && raw[key].Type != JTokenType.Null));
		}

		public ParseQuery<T> OrderBy(string key)
		{
			return With(q => q.orders = new List<string> { key });
		}

		public ParseQuery<T> Skip(int count)
		{
			return With(q => q.skip = count);
		}

		public ParseQuery<T> Limit(int count)
		{
			return With(q => q.limit = count);
		}

		/// <summary>
		/// The query runs at once on the caller's thread against the data folder, so the returned
		/// task is already complete; the Parse SDK sends the query to the server and completes when
		/// it answers.
		/// </summary>
		public async Task<IEnumerable<T>> FindAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			cancellationToken.ThrowIfCancellationRequested();
			return Run(skip, limit);
		}

		public async Task<T> FirstAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			cancellationToken.ThrowIfCancellationRequested();
			return Run(skip, 1).FirstOrDefault()
				?? throw new ParseException(ParseException.ErrorCode.ObjectNotFound, "No results matched the query.");
		}

		public async Task<T> FirstOrDefaultAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			cancellationToken.ThrowIfCancellationRequested();
			return Run(skip, 1).FirstOrDefault();
		}

		public async Task<int> CountAsync()
		{
			lock (LocalServer.Lock)
				return LocalServer.Load(className).Count(raw => filters.All(f => f(raw)));
		}

		List<T> Run(int skipCount, int limitCount)
		{
			lock (LocalServer.Lock)
			{
				IEnumerable<JObject> rows = LocalServer.Load(className).Where(raw => filters.All(f => f(raw)));
				if (orders.Count > 0)
					rows = rows.OrderBy(raw => raw, Comparer<JObject>.Create(CompareRows));
				return rows.Skip(skipCount).Take(limitCount)
					.Select(raw => (T)LocalServer.ToObject(className, raw, LocalServer.Resolve)).ToList();
			}
		}

		int CompareRows(JObject a, JObject b)
		{
			foreach (var key in orders)
			{
				object x = Value(a, key), y = Value(b, key);
				var result = x == null ? (y == null ? 0 : -1) : y == null ? 1 : Compare(x, y) ?? 0;
				if (result != 0)
					return result;
			}
			return 0;
		}

		static object Value(JObject raw, string key)
		{
			var token = raw[key];
			if (token == null)
				return null;
			if (key == "createdAt" || key == "updatedAt")
				return LocalServer.ParseDate((string)token);
			return LocalServer.Decode(token, LocalServer.Stub);
		}

		// Numbers compare as numbers, dates as dates, pointers by class and objectId; other
		// mismatched types do not compare (null).
		static int? Compare(object a, object b)
		{
			a = Normalize(a);
			b = Normalize(b);
			if (a == null || b == null)
				return a == b ? 0 : (int?)null;
			if (a is double x && b is double y)
				return x.CompareTo(y);
			if (a is DateTime d && b is DateTime e)
				return d.CompareTo(e);
			if (a is string s && b is string t)
				return string.CompareOrdinal(s, t);
			if (a is bool p && b is bool r)
				return p.CompareTo(r);
			return null;
		}

		static object Normalize(object value)
		{
			if (value is ParseObject pointer)
				return pointer.ClassName + ":" + pointer.ObjectId;
			if (value is DateTime date)
				return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date;
			if (value != null && Type.GetTypeCode(value.GetType()) >= TypeCode.SByte && Type.GetTypeCode(value.GetType()) <= TypeCode.Decimal)
				return Convert.ToDouble(value);
			return value;
		}
	}
}
