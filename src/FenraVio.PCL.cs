/*
 * Sets up the application root. The constructor first initializes the device helper and, on iOS
 * only, installs implicit styles that give labels, entries and extended buttons one font. It then
 * shows a loading page, creates empty reuse queues for several cell types and an empty cart
 * collection, and records the file names of embedded images. Last, it starts push notifications.
 * Incoming notifications are routed by the "subject" entry of their additional data: one value
 * shows a fixed alert, another may open a feedback form, and any other shows the notification's
 * own title and body.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Forms;
using Newtonsoft.Json;
using Parse;
using FFImageLoading.Forms;
using XLabs.Forms.Controls;
using FFImageLoading.Transformations;
using Acr.UserDialogs;
using System.Reflection;
using Xamarin.Forms.Xaml;
using Plugin.Media.Abstractions;
using Com.OneSignal;
using Com.OneSignal.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Plugin.LocalNotifications;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Splat;
using Plugin.StoreReview;
using SQLite;
using PCLStorage;
using Plugin.ExternalMaps;
using fenravio.Common.Utilities;
using fenravio.Common.ViewCells;
using fenravio.Common.Objects;

namespace fenravio
{
   [XamlCompilation(XamlCompilationOptions.Compile)]
public partial class App : Application
	{
		/// <summary>
		/// Not assigned anywhere in this class.
		/// </summary>
		public static double ScreenWidth;
		public static double ScreenHeight;

		public static bool IsIPhoneXOrLatest;

		public App()
		{
			#region Static Class Initialization
			MyDevice.Initialize();
            if (Device.OS == TargetPlatform.iOS)
            {
                // The resource dictionary is replaced rather than extended, so any entries it held
                // before are discarded. Styles added without a key become implicit styles for
                // their target type.
                Current.Resources = new ResourceDictionary();
                var defaultLabelStyle = new Style(typeof(Label));
                defaultLabelStyle.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "Arial Rounded MT Bold" });

                var defaultEntryStyle = new Style(typeof(Entry));
                defaultEntryStyle.Setters.Add(new Setter { Property = Entry.FontFamilyProperty, Value = "Arial Rounded MT Bold" });

                // Implicit styles match only the exact target type, so plain Button instances keep
                // the default font.
                var defaultButtonStyle = new Style(typeof(ExtendedButton));
                defaultButtonStyle.Setters.Add(new Setter { Property = Button.FontFamilyProperty, Value = "Arial Rounded MT Bold" });

                Current.Resources.Add(defaultLabelStyle);
                Current.Resources.Add(defaultEntryStyle);
                Current.Resources.Add(defaultButtonStyle);
            }
            MainPage = new LoadingPage();

			// Each construction of App resets these queues, dropping any cells held from earlier.
			PromotionDetailProductCell.PromotionDetailProductCellQueue = new Queue<PromotionDetailProductCell>();
			PromotionCell.PromotionPageCellQueue = new Queue<PromotionCell>();
			CartCellNew.BuiltCells = new Queue<CartCellNew>();
			ProductCellNew.BuiltCells = new Queue<ProductCellNew>();
			CategoryCellNew.BuiltCells = new Queue<CategoryCellNew>();
			StoreInfoBranchCell.StoreInfoCellQueue = new Queue<StoreInfoBranchCell>();

			Cart.ProductsInCart = new ObservableCollection<Product>();

			#region Load Saved Images List
			var assembly = typeof(App).GetTypeInfo().Assembly;
			// Manifest resource names are dotted paths of the form AssemblyName.Folder.File.
			var resourceNames = assembly.GetManifestResourceNames().Where(name => name.Contains("SavedImages")).ToList();

			MyDevice.EmbeddedResourceImageDirectoryPath = $"{assembly.GetName().Name}.SavedImages.";

			foreach (var resource in resourceNames)
			{
				// Stripping the prefix leaves only the file name: for an assembly named Foo,
				// "Foo.SavedImages.logo.png" becomes "logo.png".
				MyDevice.EmbeddedResourceImageNameStrings.Add(resource.Substring(MyDevice.EmbeddedResourceImageDirectoryPath.Length));
			}
			#endregion

			#endregion

			#region OneSignal


			OneSignal.Current.StartInit("YOUR_ONESIGNAL_APP_ID")
				 .InFocusDisplaying(OSInFocusDisplayOption.None)
				 .HandleNotificationReceived(NotificationReceived)
				 .EndInit();
			#endregion
		}

		async static void NotificationReceived(OSNotification notification)
		{
			// Will be called when a notification is received while your app is running

			OSNotificationPayload payload = notification.payload;

			// ContainsKey guards the indexer, so a payload without "subject" falls through to the
			// generic alert instead of throwing.
			if (payload.additionalData.ContainsKey("subject") && payload.additionalData["subject"].ToString() == "@service_order_ready")
			{
				// The handler may run off the UI thread, so alerts and navigation are marshalled
				// with BeginInvokeOnMainThread.
				Device.BeginInvokeOnMainThread(async () => {
					await Current.MainPage.DisplayAlert("Corner Wash Service", "Your laundry order is ready to drop off!", "OK");
				});
			}
			else if (payload.additionalData.ContainsKey("subject") && payload.additionalData["subject"].ToString() == "@status_changed_to_delivered")
			{
				if (ParseUser.CurrentUser != null)
				{
					// Runs only for a signed-in user. The feedback check is awaited synchronously
					// before the form is opened on the main thread.
					if (MyDevice.ShouldLogFeedbackPrompt().GetAwaiter().GetResult())
					{
						Device.BeginInvokeOnMainThread(() =>
						{
							MyDevice.mMenuLayout.OpenFeedbackForm(true);
						});
					}
				}
			}
			else
			{
				if (Current.MainPage != null)
				{
					Device.BeginInvokeOnMainThread(async () =>
					{
						await Current.MainPage.DisplayAlert(payload.title, payload.body, "OK");
					});
				}
			}
		}

		protected override void OnStart()
		{
		}

		protected override void OnSleep()
		{
		}

		protected override void OnResume()
		{
		}
	}
}
