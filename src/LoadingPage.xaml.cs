/*
 * Shows a logo, a progress bar and a status label while the app starts, and runs the whole startup
 * sequence from the constructor. The sequence sets up the Parse client and refreshes the signed-in
 * user's session. It then checks the remote version, fetches branches, pictures, categories,
 * products, promotions and stamps in a fixed order, and moves the bar forward after each stage. At
 * the end it picks the next page from the user and their saved addresses, reports the load time on
 * the login and categories paths, and starts a background fetch. Any error in the main stage shows
 * a restart alert and replaces the main page with a new LoadingPage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using FFImageLoading.Forms;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Parse;
using Plugin.Connectivity;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Location;
using fenravio.MainViews;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LoadingPage : ContentPage
	{
		public ColorProgressBar ProgressBar1;
		public Label stateLabel;
		private CachedImage _logoText;
		/// <summary>
		/// Started in the constructor and stopped just before SendDataToAnalytics, so it measures
		/// from page creation to the first real page.
		/// </summary>
		private Stopwatch stopwatch = new Stopwatch();

		private CachedImage _logo;
		/// <summary>
		/// Clears the content, the progress bar reference and the logo source when the page leaves
		/// the screen.
		/// </summary>
		protected override void OnDisappearing()
		{
			Content = null;
			ProgressBar1 = null;
			_logo.Source = null;
			    
			base.OnDisappearing();
		}
		public LoadingPage()
		{
			stopwatch.Start();

			InitializeComponent();
			NavigationPage.SetHasNavigationBar(this, false);
			
			ProgressBar1 = new ColorProgressBar()
				{Progress = 0, BarColor = MyDevice.LoadingBarColor, WidthRequest = MyDevice.GetScaledSize(415), HeightRequest = MyDevice.GetScaledSize(90),MinimumHeightRequest = MyDevice.GetScaledSize(90)};

			_logo = new CachedImage {WidthRequest = MyDevice.GetScaledSize(350), HeightRequest = MyDevice.GetScaledSize(370), Source = "loadingIcon.png"};
				
			stateLabel = new Label()
			{
				Text="Checking For Updates",
				FontSize = (MyDevice.FontSizeSmall * 0.9),
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				WidthRequest = MyDevice.GetScaledSize(600),
				HeightRequest = MyDevice.GetScaledSize(100),
				TextColor = MyDevice.LoadingBarTextColor,
				FontAttributes = FontAttributes.None,
				VerticalTextAlignment = TextAlignment.Start
			};
			
			// Centres the logo horizontally: with a screen width of 1000 and a scaled width of
			// 350, the left edge is at (1000 - 350) / 2 = 325.
			relLayout1.Children.Add(_logo, Constraint.Constant((MyDevice.ScreenWidth-_logo.WidthRequest)/2), Constraint.Constant(MyDevice.GetScaledSize(300)));
			
			relLayout1.Children.Add(ProgressBar1, Constraint.RelativeToParent((parent) =>
			{
				return parent.Bounds.Left + MyDevice.GetScaledSize(117);
			}), Constraint.RelativeToParent((parent) =>
			{
				return parent.Bounds.Bottom - MyDevice.GetScaledSize(200);
			}));
			
			// The label's top is tied to the progress bar's bottom, so it always sits directly
			// under the bar wherever the bar lands.
			relLayout1.Children.Add(stateLabel, Constraint.RelativeToParent((parent) =>
			{
				return parent.Bounds.Left + MyDevice.GetScaledSize(20);
			}), Constraint.RelativeToView(ProgressBar1, (parent, sibling) =>
			{
				return sibling.Bounds.Bottom;
			}));

			// Load is async void and is not awaited, so the constructor returns while loading
			// continues.
			Load();
		}

		protected override bool OnBackButtonPressed()
		{
			return true;
		}
		async void Load()
		{
			// Code before the first await runs inside the constructor, so this short delay makes
			// the rest of Load run after construction has finished.
			await System.Threading.Tasks.Task.Delay(50);
		
			var serverUrl =await ServerInfo.GetServerUrl();
			// A failure to configure the client is only recorded, and loading carries on.
			try
			{
				ParseClient.Initialize(new ParseClient.Configuration
				{
					ApplicationId = "YOUR_PARSE_APPLICATION_ID",
					WindowsKey = "YOUR_PARSE_WINDOWS_KEY",
					Server = serverUrl
				});
			}
			catch (Exception e)
			{
				Crashes.TrackError( e);
			}

			await LocalTime.Initialize();
		
			// The user is refreshed only when one is signed in and the device is online; offline
			// starts keep the cached user.
			if (ParseUser.CurrentUser != null && CrossConnectivity.Current.IsConnected)
			{
					
				try
				{
					await ParseUser.CurrentUser?.FetchAsync();
				}
				catch (Exception e)
				{
					Crashes.TrackError( e);

					// After a failed refresh, the current session is deleted, and any error from
					// that is recorded.
					try
					{
						var currentSession = await ParseSession.GetCurrentSessionAsync();
						await currentSession?.DeleteAsync();
					}
					catch (Exception exception)
					{
						Crashes.TrackError( exception);
					}

					var parseException = e as ParseException;
					// For an invalid session token only, LogOutAsync is retried until one call
					// completes without throwing.
					if (parseException != null && parseException.Code == ParseException.ErrorCode.InvalidSessionToken)
					{
						while (true)
						{
							try
							{
								await ParseUser.LogOutAsync();
								break;
							}
							catch (Exception exception)
							{
								Crashes.TrackError( exception);
							}
						}
					}
				}
			
			}

			try
			{
				await MyDevice.InitializeDb();

				if (CrossConnectivity.Current.IsConnected)
				{
					var version = await SettingsModel.GetVersionFromRemote();
					// A remote version of -2 shows the maintenance alert, with the brand put into
					// its message, then closes the app and stops loading.
					if (version == -2)
					{
						var maintenance = AlertModel.GetAlert(AlertType.Maintenance_Alert);
						await DisplayAlert(maintenance?.Title,
							string.Format(maintenance?.Message, MyDevice.Brand), maintenance?.OkText);
						DependencyService.Get<INativeMethods>()?.CloseApp();
						return;
					}

					// A version of -1 stops the app only when no user table exists yet.
					if (version == -1 && !UserClassFunctions.TableExists())
					{
						var attention = AlertModel.GetAlert(AlertType.First_Time_User_Internet_Alert);
						await DisplayAlert(attention.Title, attention.Message, attention.OkText);
						DependencyService.Get<INativeMethods>().CloseApp();

						await DisplayAlert(attention?.Title, attention?.Message, attention?.OkText);
						DependencyService.Get<INativeMethods>()?.CloseApp();
						return;
					}

					// When the remote version is above RELEASE_VERSION, the update alert is shown,
					// the platform's store page is opened, and loading ends here.
					if (ReleaseConfig.RELEASE_VERSION < version)
					{
						var update = AlertModel.GetAlert(AlertType.Update_Alert);
						await DisplayAlert(update.Title, update.Message, update.OkText);

						await DisplayAlert(update?.Title, update?.Message, update?.OkText);
						if (Device.RuntimePlatform == "iOS")
							Device.OpenUri(new
								Uri("https://apps.apple.com/app/id0000000000"));

						else
							Device.OpenUri(new
								Uri("https://play.google.com/store/apps/details?id=com.example.shop"));
						return;
					}
				}

				// Short-circuit order matters: CreateUserTable runs only when the embedded
				// database is not used. Tables are dropped and rebuilt only if it returns false
				// and the stored DB version differs from DB_VERSION.
				if (!ReleaseConfig.ShouldUseEmbeddedDatabase && !UserClassFunctions.CreateUserTable() &&
				    !UserClassFunctions.GetDBVersion().Equals(ReleaseConfig.DB_VERSION))
				{
					MyDevice.DropTables();
					UserClassFunctions.CreateUserTable();
				}

				ProgressBar1.Progress = .10;

				stateLabel.Text = string.Format("Checking The {0} Server for New Branches", MyDevice.Brand);

				// These fetches are awaited one after another, so each finishes before the next
				// starts.
				await BranchModel.FetchBranches();
				await StateModel.FetchStates();
				await AreaModel.FetchAreas();
				await BranchBuildingModel.FetchBranchBuildings();
				await BuildingModel.FetchBuildings();
				ProgressBar1.Progress = .3;



				stateLabel.Text = string.Format("Checking The {0} Server for New Pictures", MyDevice.Brand);
				await ImageModel.InitializeImageModel(this);
				ProgressBar1.Progress = .50;

				stateLabel.Text = string.Format("Checking The {0} Server for New Categories", MyDevice.Brand);

				// Categories are fetched only when online, but the dictionaries are always built
				// from whatever is stored.
				if (CrossConnectivity.Current.IsConnected)
					await CategoryModel.FetchCategories(this);
					
				
				CategoryModel.PopulateCategoryDictionaries();
				ProgressBar1.Progress = .7;


				stateLabel.Text =
					string.Format("Checking The {0} Server for New Products", MyDevice.Brand);

				// With the embedded database, products are not fetched here; FetchOnBackground
				// fetches updated products later.
				if (!ReleaseConfig.ShouldUseEmbeddedDatabase)
					await ProductModel.FetchAllProducts();

				ProductBranchInfoModel.PopulateProductBranchInfoDictionary();
				ProductModel.PopulateProductDictionaries();
				
				ProgressBar1.Progress = .90;

				stateLabel.Text = string.Format("Checking The {0} Server for New Promotions",MyDevice.Brand);
				if (CrossConnectivity.Current.IsConnected)
					await PromotionModel.FetchPromotions();
				if (CrossConnectivity.Current.IsConnected)
					await StampModel.FetchStamps();
				
				ProgressBar1.Progress = 1;
			


				FavoriteModel.PopulateFavoriteDictionaries();
				
				// The root page is created before the user branch because the category and login
				// paths navigate through it.
				MyDevice.rootPage = new RootPage();
				
				if (ParseUser.CurrentUser != null)
				{
					await AddressModel.FetchAddressesAndSaveItToLocal();
					UserClassFunctions.GetActiveBranchFromUser();
					await ProductModel.FetchFavoriteAndCartProducts();
					await UserStampModel.FetchUserStamps();
					
					var address = AddressClassFunctions.GetAllAddresses();
					if (address != null)
					{
						// Several addresses send the user to choose one; with one or none, the
						// active address decides the next page.
						if (address.Count > 1)
						{
							//There is more than one saved address, therefore let the user
							//select the correct address they saved
							Application.Current.MainPage = new AvailableAddressPage();
						}
						else
						{
							var activeAddress = AddressClassFunctions.GetActiveAddress();
							if (activeAddress != null)
							{
								if (activeAddress.BranchId != null)
								{
									UserClassFunctions.AddActiveBranchToUser(activeAddress.BranchId.Value);
									// The branch info dictionary is rebuilt once the active branch
									// is set, before the cart is initialised and the categories
									// page opens.
									ProductBranchInfoModel.PopulateProductBranchInfoDictionary();
									Cart.Initialize();
									stopwatch.Stop();
									SendDataToAnalytics();
									MyDevice.rootPage.LoadCategoriesPage();
								}
								else
								{
									// An active address without a branch, no active address, or a
									// null address list all lead to EditAddressPage.
									Application.Current.MainPage = new EditAddressPage();
								}
							}
							else
							{
								Application.Current.MainPage = new EditAddressPage();
							}
						}
					}
					else
					{
						Application.Current.MainPage = new EditAddressPage();
					}

				}
				else
				{
					stopwatch.Stop();
					SendDataToAnalytics();
					MyDevice.rootPage.GoToLoginPage();
				}

				// Runs on every path that reaches here, including the address pages, and is not
				// awaited.
				FetchOnBackground();
			}
			catch (Exception e)
			{
				Crashes.TrackError( e);
				// The user is told and the app loads again, since back cannot leave this page.
				AlertClass alert = AlertModel.GetAlert(AlertType.Restart_App_Alert);
				await DisplayAlert(alert.Title, alert.Message, alert.OkText);
				Application.Current.MainPage = new LoadingPage();
			}
		}

		/// <summary>
		/// Runs only when online: with the embedded database it first fetches updated products,
		/// then fetches alerts in every online case.
		/// </summary>
		public async void FetchOnBackground()
		{
			if (CrossConnectivity.Current.IsConnected)
			{
				if (ReleaseConfig.ShouldUseEmbeddedDatabase)
					await ProductModel.FetchUpdatedProducts();
				await AlertModel.FetchAlerts();
			}
		}

		private void SendDataToAnalytics()
		{
			var analytics = DependencyService.Get<IAnalytics>();
			// ElapsedMilliseconds / 1000 is integer division, so 2999 ms is sent as "2". The same
			// value goes to both analytics services.
			analytics.LogFireBase("Loading_Time", new Dictionary<string, object>() { { "Seconds", (stopwatch.ElapsedMilliseconds / 1000).ToString("0") } });
			
			Analytics.TrackEvent("Loading Time",
				new Dictionary<string, string>() { { "Seconds", (stopwatch.ElapsedMilliseconds / 1000).ToString("0") } });
			
		}
	}
}
