// The stand-in phone: plays the device and the Xamarin.Forms platform in a console. It shows each
// screen as text and takes taps and typing as commands, one a line:
//   tap N|TEXT, type N TEXT, pick N ITEM, back, notify JSON, show, quit
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
	public class PhoneDialogResult
	{
		public string Button;
		public string Text;
	}

	/// <summary>A view that takes a tap by itself (the gesture stand-ins); the phone numbers it.</summary>
	public interface ITappable
	{
		void Tap();
	}

	public static partial class Phone
	{
		class Dialog
		{
			public string Title, Message, Placeholder, Text;
			public string[] Buttons;
			public bool WithText;
			public Cause Cause = CurrentCause;
			public TaskCompletionSource<PhoneDialogResult> Result = new TaskCompletionSource<PhoneDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		static readonly List<Dialog> dialogs = new List<Dialog>();
		static readonly object subscriber = new object();
		static string storage;
		static TextWriter output;

		/// <summary>Popup pages above MainPage, the top one last.</summary>
		public static List<Page> Overlays { get; } = new List<Page>();

		/// <summary>`notify JSON` hands the JSON here.</summary>
		public static Action<string> NotificationHandler { get; set; }

		/// <summary>Where the phone's output goes (the console unless set).</summary>
		public static TextWriter Out { get { return output ?? Console.Out; } set { output = value; } }

		/// <summary>Every line given to Print, for tests to read (and clear).</summary>
		public static StringBuilder Log { get; } = new StringBuilder();

		/// <summary>The phone's storage folder: PHONE_STORAGE, else a folder in the temp directory.</summary>
		public static string StorageFolder
		{
			get
			{
				var folder = storage ?? Environment.GetEnvironmentVariable("PHONE_STORAGE") ?? Path.Combine(Path.GetTempPath(), "fenravio-phone");
				Directory.CreateDirectory(folder);
				return folder;
			}
			set { storage = value; }
		}

		/// <summary>Makes Xamarin.Forms run on this phone; call before new App().</summary>
		public static void Init()
		{
			Reset();
			Overlays.Clear();
			lock (dialogs)
				dialogs.Clear();
			focused = null;
			NotificationHandler = null;
			Device.PlatformServices = new PlatformServices();
			Device.Info = new PhoneDeviceInfo(360, 640);
			Device.SetIdiom(TargetIdiom.Phone);
			DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
			MessagingCenter.Unsubscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName);
			MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName);
			MessagingCenter.Unsubscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName);
			MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, async (page, a) =>
			{
				var buttons = a.Accept == null ? new[] { a.Cancel } : new[] { a.Accept, a.Cancel };
				var r = await ShowDialog(a.Title, a.Message, buttons);
				a.SetResult(a.Accept != null && r.Button == a.Accept);
			});
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, async (page, a) =>
			{
				var buttons = new[] { a.Destruction }.Concat(a.Buttons ?? new string[0]).Concat(new[] { a.Cancel }).Where(b => b != null);
				var r = await ShowDialog(a.Title, null, buttons.ToArray());
				a.SetResult(r.Button);
			});
			MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, async (page, a) =>
			{
				var r = await Open(new Dialog { Title = a.Title, Message = a.Message, Buttons = new[] { a.Accept, a.Cancel }, WithText = true, Placeholder = a.Placeholder, Text = a.InitialValue });
				a.SetResult(r.Button == a.Accept ? r.Text ?? "" : null);
			});
		}

		/// <summary>Starts the app as the phone head does (OnStart, first page on screen) and runs the queue.</summary>
		public static void Start(Application app)
		{
			EnterMain();
			Run(app.SendStart);
			// The first screen comes up at once; while it loads, the screen is shown at each step
			// of its progress bars.
			var bars = new List<ProgressBar>();
			Collect(app.MainPage, bars);
			PropertyChangedEventHandler progressed = (s, e) => { if (e.PropertyName == "Progress") Out.WriteLine(Screen); };
			Out.WriteLine(Screen);
			bars.ForEach(b => b.PropertyChanged += progressed);
			RunQueue();
			bars.ForEach(b => b.PropertyChanged -= progressed);
		}

		static void Collect(Element element, List<ProgressBar> bars)
		{
			if (element is ProgressBar bar)
				bars.Add(bar);
			foreach (var child in ((IElementController)element)?.LogicalChildren ?? Enumerable.Empty<Element>())
				Collect(child, bars);
		}

		/// <summary>One line to the phone's output (toasts, opened links, maps, notifications, ...).</summary>
		public static void Print(string line)
		{
			lock (Log)
			{
				Log.AppendLine(line);
				Out.WriteLine(line);
			}
		}

		/// <summary>Shows a dialog on top of the screen until a button is tapped (after `type` of its text, if it has a text field).</summary>
		public static Task<PhoneDialogResult> ShowDialog(string title, string message, string[] buttons, bool withText = false, string placeholder = null) =>
			Open(new Dialog { Title = title, Message = message, Buttons = buttons, WithText = withText, Placeholder = placeholder });

		static Task<PhoneDialogResult> Open(Dialog dialog)
		{
			lock (dialogs)
				dialogs.Add(dialog);
			Post(() => { });
			return dialog.Result.Task;
		}

		static void CloseDialog(Dialog dialog, string button)
		{
			lock (dialogs)
				dialogs.Remove(dialog);
			if (dialog.Cause != null)
				Activate(dialog.Cause);
			dialog.Result.TrySetResult(new PhoneDialogResult { Button = button, Text = dialog.WithText ? dialog.Text ?? "" : null });
		}

		static List<Dialog> DialogsOpen()
		{
			lock (dialogs)
				return dialogs.ToList();
		}

		/// <summary>The current screen as text.</summary>
		public static string Screen
		{
			get
			{
				EnterMain();
				return Render(Draw());
			}
		}

		public static void Tap(int n) => Input(n, "tap", line => line.Tap);

		public static void Tap(string text)
		{
			EnterMain();
			// Equal text before contained text; in each, an element's own text before a container's
			// (a row, a tapped layout), whose text is that of what it holds.
			// As on a phone, the tap lands on the innermost tappable element that shows the text
			// (a button in a list row, not the row).
			text = text.Trim();
			var all = Draw();
			var lines = all.Where(l => l.N > 0 && l.Match != null).ToList();
			var line = new Func<Line, bool>[]
			{
				l => l.Text != null && string.Equals(l.Match.Trim(), text, StringComparison.OrdinalIgnoreCase),
				l => string.Equals(l.Match.Trim(), text, StringComparison.OrdinalIgnoreCase),
				l => l.Text != null && l.Match.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0,
				l => l.Match.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0,
			}.Select(test => Innermost(all, lines.FirstOrDefault(test), test)).FirstOrDefault(l => l != null);
			if (line != null)
				Tap(line.N);
			else
			{
				Print("tap: nothing shows '" + text + "'");
				RunQueue();
			}
		}

		static Line Innermost(List<Line> all, Line line, Func<Line, bool> test)
		{
			for (var inner = line; inner != null; inner = all.Skip(all.IndexOf(line) + 1).TakeWhile(l => l.Depth > line.Depth)
				.FirstOrDefault(l => l.N > 0 && l.Match != null && test(l)))
				line = inner;
			return line;
		}

		public static void Type(int n, string text) => Input(n, "type", line => line.Type == null ? null : (Action)(() => line.Type(text)));

		public static void Pick(int n, string item) => Input(n, "pick", line => line.Pick == null ? null : (Action)(() => line.Pick(item)));

		static void Input(int n, string what, Func<Line, Action> action)
		{
			EnterMain();
			var line = Draw().FirstOrDefault(l => l.N == n);
			var act = line == null ? null : action(line);
			if (act == null)
				Print(what + ": " + (line == null ? "no element [" + n + "]" : "[" + n + "] takes no " + (what == "type" ? "text" : what == "pick" ? "item" : "tap")));
			else if (!line.Enabled)
				Print(what + ": [" + n + "] is disabled");
			else
				RunInput(act);
			RunQueue();
		}

		/// <summary>The hardware back button: the top popup gets it (and closes unless it says it handled it), else MainPage.</summary>
		public static void Back()
		{
			EnterMain();
			var top = Overlays.LastOrDefault();
			RunInput(() =>
			{
				if (top != null)
				{
					if (!top.SendBackButtonPressed())
						Overlays.Remove(top);
				}
				else if (Application.Current?.MainPage?.SendBackButtonPressed() != true)
					Print("back: not handled (the app would go to the background)");
			});
			RunQueue();
		}

		/// <summary>A push notification arrives (JSON with title, body and additionalData).</summary>
		public static void Notify(string json)
		{
			EnterMain();
			if (NotificationHandler == null)
				Print("notify: nobody listens");
			else
				RunInput(() => NotificationHandler(json));
			RunQueue();
		}

		/// <summary>Runs one command line and prints the screen after it; false on `quit`.</summary>
		public static bool Command(string line)
		{
			var parts = (line ?? "").Trim().Split(new[] { ' ' }, 2);
			var rest = parts.Length > 1 ? parts[1].Trim() : "";
			var args = rest.Split(new[] { ' ' }, 2);
			bool numbered = int.TryParse(args[0], out var n);
			var text = args.Length > 1 ? args[1] : "";
			switch (parts[0].ToLowerInvariant())
			{
				case "quit": return false;
				case "tap" when numbered: Tap(n); break;
				case "tap" when rest != "": Tap(rest); break;
				case "type" when numbered: Type(n, text); break;
				case "pick" when numbered: Pick(n, text); break;
				case "back": Back(); break;
				case "notify": Notify(rest); break;
				case "show": case "": RunQueue(); break;
				default: Print("commands: tap N|TEXT, type N TEXT, pick N ITEM, back, notify JSON, show, quit"); break;
			}
			Out.WriteLine(Screen);
			return true;
		}
	}
}
