// The phone head's part, shared by Program and the tests: the screen size, the head's
// implementations of the app's DependencyService interfaces, the storage folder, then the app.
using System.Collections.Generic;
using System.Linq;
using fenravio;
using Xamarin.Forms;

namespace example
{
	public static class Head
	{
		/// <summary>Set when the app closes itself (INativeMethods.CloseApp).</summary>
		public static bool Closed { get; set; }

		/// <summary>Starts the app on the stand-in phone; storageFolder replaces the phone's default one.</summary>
		public static App Start(string storageFolder = null)
		{
			Phone.Phone.Init();
			if (storageFolder != null)
				Phone.Phone.StorageFolder = storageFolder;
			Closed = false;
			App.ScreenWidth = Device.Info.ScaledScreenSize.Width;
			App.ScreenHeight = Device.Info.ScaledScreenSize.Height;
			DependencyService.RegisterSingleton<INativeMethods>(new NativeMethods());
			DependencyService.RegisterSingleton<IAnalytics>(new PrintedAnalytics());
			var app = new App();
			Phone.Phone.Start(app);
			return app;
		}
	}

	public class NativeMethods : INativeMethods
	{
		public void CloseApp()
		{
			Phone.Phone.Print("app: closed");
			Head.Closed = true;
		}

		public string GetVersionCode() => "1";

		public bool IsKeyboardHidden() => true;
	}

	public class PrintedAnalytics : IAnalytics
	{
		public void LogFireBase(string eventName, Dictionary<string, object> parameters) =>
			Phone.Phone.Print("[firebase] " + eventName + string.Concat((parameters ?? new Dictionary<string, object>()).Select(p => " " + p.Key + "=" + p.Value)));

		public void LogFabricSignUp(string method, bool success) =>
			Phone.Phone.Print("[fabric] sign up " + method + " " + (success ? "succeeded" : "failed"));

		public void LogFabricReatedContent(int rating, string contentName, string contentType, string contentId) =>
			Phone.Phone.Print("[fabric] rated " + rating + " " + contentName + " " + contentType + " " + contentId);

		public void LogFabricStartCheckout(decimal totalPrice, string currency, int itemCount) =>
			Phone.Phone.Print("[fabric] start checkout " + totalPrice + " " + currency + " " + itemCount + " items");
	}
}
