// The stand-in phone: its main thread. BeginInvokeOnMainThread, timers and the main thread's
// SynchronizationContext post to one queue, which RunQueue runs until the phone is quiet.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

namespace Phone
{
	public static partial class Phone
	{
		class Timer { public DateTime Due; public TimeSpan Interval; public Func<bool> Callback; public bool Fired, Busy; }
		// The work one input started: its async void methods still running, and when the user last
		// set it going (the input, or the answer to a dialog it opened).
		internal class Cause { public int Running; public DateTime Active; }

		static readonly object gate = new object();
		static readonly Queue<(Action work, bool counts)> queue = new Queue<(Action, bool)>();
		static readonly List<Timer> timers = new List<Timer>();
		static readonly MainContext context = new MainContext();
		static Thread mainThread;
		// true while a repeating timer runs, and while what it posted runs: that work does not keep
		// the phone busy.
		static bool incidental;
		static List<Page> shown = new List<Page>();
		// The cause flows with the input's work through its awaits (the ExecutionContext).
		static readonly AsyncLocal<Cause> cause = new AsyncLocal<Cause>();
		static readonly List<Cause> causes = new List<Cause>();

		static int Setting(string name, int value) => int.TryParse(Environment.GetEnvironmentVariable(name), out var v) ? v : value;
		// quiet: how long nothing may happen before the phone counts as quiet; hold: one-shot timers
		// due this soon after the last work, and an input's async void methods for this long, are
		// waited for; max: the longest one RunQueue may take.
		static readonly TimeSpan quiet = TimeSpan.FromMilliseconds(Setting("PHONE_QUIET_MS", 250));
		static readonly TimeSpan hold = TimeSpan.FromMilliseconds(Setting("PHONE_TIMER_MS", 3000));
		static readonly TimeSpan max = TimeSpan.FromMilliseconds(Setting("PHONE_MAX_MS", 10000));
		// pool: for this long, work running on the thread pool (a query, a file, a download whose
		// answer comes back to the main thread) keeps the phone from counting as quiet.
		static readonly TimeSpan pool = TimeSpan.FromMilliseconds(Setting("PHONE_POOL_MS", 5000));
		static readonly System.Reflection.PropertyInfo pending = typeof(ThreadPool).GetProperty("PendingWorkItemCount");

		// Pool threads already busy when the phone starts (e.g. a test runner's) are not the app's.
		static int idleBusy;

		static int BusyThreads()
		{
			ThreadPool.GetMaxThreads(out int most, out _);
			ThreadPool.GetAvailableThreads(out int free, out _);
			return most - free - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0);
		}

		static bool PoolBusy()
		{
			return BusyThreads() > idleBusy || Convert.ToInt64(pending?.GetValue(null) ?? 0L) > 0;
		}

		internal static bool OnMainThread => Thread.CurrentThread == mainThread;

		internal static void Post(Action action)
		{
			lock (gate)
			{
				queue.Enqueue((action, !(incidental && OnMainThread)));
				Monitor.PulseAll(gate);
			}
		}

		// busy timers (animations) keep the phone busy while they run; other repeating timers run
		// when due but are not waited for.
		internal static void AddTimer(TimeSpan interval, Func<bool> callback, bool busy)
		{
			lock (gate)
			{
				timers.Add(new Timer { Due = DateTime.UtcNow + interval, Interval = interval, Callback = callback, Busy = busy });
				Monitor.PulseAll(gate);
			}
		}

		static void Reset()
		{
			lock (gate)
			{
				queue.Clear();
				timers.Clear();
				causes.Clear();
			}
			shown = new List<Page>();
			idleBusy = BusyThreads();
			EnterMain();
		}

		static void EnterMain()
		{
			mainThread = Thread.CurrentThread;
			if (SynchronizationContext.Current != context)
				SynchronizationContext.SetSynchronizationContext(context);
		}

		internal static Cause CurrentCause => cause.Value;

		// Runs an input's action as a new cause, which its async void methods count against.
		static void RunInput(Action action)
		{
			cause.Value = new Cause();
			Activate(cause.Value);
			Run(action);
			cause.Value = null;
		}

		// The user set the cause going: its async void methods still running keep the phone busy,
		// as a one-shot timer does, for up to PHONE_TIMER_MS from now while no dialog is open.
		internal static void Activate(Cause c)
		{
			lock (gate)
			{
				c.Active = DateTime.UtcNow;
				if (!causes.Contains(c))
					causes.Add(c);
			}
		}

		// The main thread's SynchronizationContext hears of each async void method starting and ending.
		internal static void Started(bool started)
		{
			var c = cause.Value;
			if (c == null)
				return;
			lock (gate)
			{
				c.Running += started ? 1 : -1;
				Monitor.PulseAll(gate);
			}
		}

		/// <summary>Runs the main thread's work until the phone is quiet.</summary>
		public static void RunQueue()
		{
			EnterMain();
			DateTime start = DateTime.UtcNow, last = start;
			bool settled = false;
			while (true)
			{
				(Action work, bool counts) item = (null, false);
				Timer timer = null;
				var now = DateTime.UtcNow;
				lock (gate)
				{
					if (queue.Count > 0)
						item = queue.Dequeue();
					else
						timer = timers.Where(t => t.Due <= now).OrderBy(t => t.Due).FirstOrDefault();
				}
				if (item.work != null)
				{
					incidental = !item.counts;
					Run(item.work);
					incidental = false;
					if (item.counts)
						last = DateTime.UtcNow;
					settled = false;
					continue;
				}
				if (timer != null)
				{
					bool again = false, counts = timer.Busy || !timer.Fired;
					incidental = !counts;
					Run(() => again = timer.Callback());
					incidental = false;
					lock (gate)
					{
						timer.Fired = true;
						timer.Due = DateTime.UtcNow + timer.Interval;
						if (!again)
							timers.Remove(timer);
					}
					if (counts)
						last = DateTime.UtcNow;
					settled = false;
					continue;
				}
				// Quiet for the moment: pages that came or went get Appearing/Disappearing, the
				// screen is laid out; whatever that posts is run too.
				if (!settled)
				{
					settled = true;
					if (Settle())
						last = DateTime.UtcNow;
					continue;
				}
				lock (gate)
				{
					if (queue.Count > 0)
						continue;
					if (now - start < pool && PoolBusy())
						last = now;
					var until = last + quiet;
					foreach (var t in timers)
						if (t.Busy || (!t.Fired && t.Due <= last + hold))
							until = t.Due > until ? t.Due : until;
					causes.RemoveAll(c => c.Running <= 0 || c.Active + hold <= now);
					if (causes.Count > 0 && DialogsOpen().Count == 0)
						until = causes.Select(c => c.Active + hold).Append(until).Max();
					if (now >= until)
						break;
					if (now - start > max)
					{
						Print("busy: stopped waiting after " + (int)max.TotalMilliseconds + " ms");
						break;
					}
					var wake = timers.Select(t => t.Due).Where(d => d < until).DefaultIfEmpty(until).Min();
					Monitor.Wait(gate, wake > now ? wake - now : TimeSpan.FromMilliseconds(1));
				}
			}
		}

		// Work of the app that throws is shown as one line; the phone goes on.
		static void Run(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Print("error: " + Describe(e));
			}
		}

		static string Describe(Exception e)
		{
			while ((e is System.Reflection.TargetInvocationException || e is AggregateException) && e.InnerException != null)
				e = e.InnerException;
			var frame = new System.Diagnostics.StackTrace(e).GetFrames()?.FirstOrDefault()?.GetMethod();
			var where = frame == null ? "" : " (at " + frame.DeclaringType?.Name + "." + frame.Name + ")";
			return (e.GetType().Name + ": " + e.Message).Replace("\r", "").Replace("\n", " ") + where;
		}

		// The pages on screen, outermost first: MainPage down to its current page, then the popups.
		static List<Page> ShownPages()
		{
			var pages = new List<Page>();
			void Add(Page page)
			{
				if (page == null)
					return;
				pages.Add(page);
				switch (page)
				{
					case NavigationPage n: Add(n.CurrentPage); break;
					case FlyoutPage f:
						Add(f.Detail);
						if (f.IsPresented)
							Add(f.Flyout);
						break;
					case IPageContainer<Page> c: Add(c.CurrentPage); break;
				}
			}
			Add(Application.Current?.MainPage);
			foreach (var page in Overlays.ToList())
				Add(page);
			return pages;
		}

		// Sends Appearing/Disappearing for pages that came on or left the screen, and lays the screen
		// out; true if any page came or went.
		static bool Settle()
		{
			var now = ShownPages();
			bool changed = false;
			foreach (var page in Enumerable.Reverse(shown).Where(p => !now.Contains(p)).ToList())
			{
				changed = true;
				Run(page.SendDisappearing);
			}
			foreach (var page in now.Where(p => !shown.Contains(p)))
			{
				changed = true;
				Run(page.SendAppearing);
			}
			shown = now;
			Run(Prepare);
			return changed;
		}
	}
}
