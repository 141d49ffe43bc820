// The stand-in phone: the Xamarin.Forms platform services that a phone head would give (device
// info, main thread, timers, text sizes estimated from the text length, storage), with no renderer.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
	class PlatformServices : IPlatformServices
	{
		public bool IsInvokeRequired => !Phone.OnMainThread;
		public string RuntimePlatform => Device.Android;
		/// <summary>
		/// Always Light in this stub, where an Android head follows the system's light or dark
		/// mode.
		/// </summary>
		public OSAppTheme RequestedTheme => OSAppTheme.Light;

		public void BeginInvokeOnMainThread(Action action) => Phone.Post(action);
		public void StartTimer(TimeSpan interval, Func<bool> callback) => Phone.AddTimer(interval, callback, false);
		public Ticker CreateTicker() => new PhoneTicker();
		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
		public string GetHash(string input) => GetMD5Hash(input);
		/// <summary>
		/// Every name gives Color.Default in this stub, where the Android platform maps the system
		/// color names it knows to their colors.
		/// </summary>
		public Color GetNamedColor(string name) => Color.Default;
		/// <summary>
		/// Only prints the URI in this stub, where a phone head hands it to the system to open.
		/// </summary>
		public void OpenUriAction(Uri uri) => Phone.Print("open: " + uri);
		/// <summary>
		/// Only prints in this stub, where a phone head closes the app.
		/// </summary>
		public void QuitApplication() => Phone.Print("app: quit");
		public IIsolatedStorageFile GetUserStoreForApplication() => new Store(Path.Combine(Phone.StorageFolder, "isolated"));

		public string GetMD5Hash(string input)
		{
			using (var md5 = MD5.Create())
				return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
		}

		public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
		{
			if (uri.IsFile)
				return File.OpenRead(uri.LocalPath);
			var response = await new HttpClient().GetAsync(uri, cancellationToken);
			return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync() : null;
		}

		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Small: case NamedSize.Caption: return 12;
				case NamedSize.Medium: return 17;
				case NamedSize.Large: return 22;
				case NamedSize.Title: return 24;
				case NamedSize.Body: case NamedSize.Subtitle: return 16;
				default: return 14;
			}
		}

		// A character is about half the font size wide and a line 1.3 font sizes high; labels wrap
		// at the width they are given, controls get a phone's touch height.
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
		{
			double font = 14, w, h;
			string text = null;
			switch (view)
			{
				case Label l: font = l.FontSize; text = l.FormattedText?.ToString() ?? l.Text; break;
				case Button b: font = b.FontSize; text = b.Text; break;
				case Entry e: font = e.FontSize; text = string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.Text; break;
				case Editor e: font = e.FontSize; text = e.Text; break;
				case Picker p: font = p.FontSize; text = p.SelectedItem?.ToString() ?? p.Title; break;
			}
			if (font <= 0)
				font = 14;
			var lines = (text ?? "").Split('\n');
			double textWidth = lines.Max(s => s.Length) * font * 0.55, lineHeight = font * 1.3;
			switch (view)
			{
				case Label _:
					w = textWidth;
					int count = lines.Length;
					if (w > widthConstraint && widthConstraint > 0)
					{
						count = lines.Sum(s => Math.Max(1, (int)Math.Ceiling(s.Length * font * 0.55 / widthConstraint)));
						w = widthConstraint;
					}
					h = count * lineHeight;
					return new SizeRequest(new Size(w, h), new Size(Math.Min(w, font), h));
				case Button _: w = textWidth + 32; h = Math.Max(lineHeight + 16, 44); break;
				case Editor _: w = Math.Max(textWidth, 120); h = Math.Max(lines.Length * lineHeight + 16, 44); break;
				case InputView _: case Picker _: w = Math.Max(textWidth + 16, 120); h = Math.Max(lineHeight + 16, 44); break;
				case Switch _: w = 50; h = 30; break;
				default: w = 40; h = 40; break;
			}
			return new SizeRequest(new Size(w, h));
		}
	}

	class PhoneDeviceInfo : DeviceInfo
	{
		readonly Size size;
		public PhoneDeviceInfo(double width, double height) { size = new Size(width, height); }
		public override Size PixelScreenSize => size;
		public override Size ScaledScreenSize => size;
		public override double ScalingFactor => 1;
	}

	class SystemResources : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources() => new ResourceDictionary();
	}

	// Animations run on the main queue; each tick moves them 10 s on, so they end at their first tick.
	class PhoneTicker : Ticker
	{
		bool enabled;
		protected override void EnableTimer()
		{
			if (enabled)
				return;
			enabled = true;
			Phone.AddTimer(TimeSpan.FromMilliseconds(16), () => { if (enabled) SendSignals(10000); return enabled; }, true);
		}
		protected override void DisableTimer() => enabled = false;
	}

	// The main thread's SynchronizationContext: everything posted goes to the phone's one queue.
	class MainContext : SynchronizationContext
	{
		public override void Post(SendOrPostCallback d, object state) => Phone.Post(() => d(state));
		public override void Send(SendOrPostCallback d, object state)
		{
			if (Phone.OnMainThread)
			{
				d(state);
				return;
			}
			using (var done = new ManualResetEventSlim())
			{
				Phone.Post(() => { try { d(state); } finally { done.Set(); } });
				done.Wait();
			}
		}
		public override SynchronizationContext CreateCopy() => this;
		public override void OperationStarted() => Phone.Started(true);
		public override void OperationCompleted() => Phone.Started(false);
	}

	class Store : IIsolatedStorageFile
	{
		readonly string root;
		public Store(string root) { this.root = root; Directory.CreateDirectory(root); }
		string Full(string path) => Path.Combine(root, path.TrimStart('/', '\\'));
		public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));
		public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
		public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
		public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
			Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
	}
}
