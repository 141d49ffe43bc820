/*
 * Shows a searchable list in a popup and reports the chosen item to the caller through an
 * IPopUpInteractor. The constructor copies the given list into AllItems, the full set, and Items,
 * the shown set. It then sizes the container from the full count and binds the page to itself.
 * Typing replaces Items with a filtered, sorted copy of AllItems and repoints the list at it.
 * Picking a row moves the IsSelected flag, calls the interactor and closes the popup. Cancel and
 * the back button close it without a callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using fenravio.Common.Utilities;
using Microsoft.AppCenter.Crashes;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio
{
    public partial class GeneralItemSelectionPopUpView : PopupPage, IDisposable
    {
        public ObservableCollection<GeneralPopUpItemModel> AllItems { get; set; }
        public ObservableCollection<GeneralPopUpItemModel> Items { get; set; }
        public string PopUpTitle { get; set; }
        /// <summary>
        /// Only ever set to null here, on cancel; the chosen item goes to the interactor instead.
        /// </summary>
        public GeneralPopUpItemModel SelectedItem;
        public IPopUpInteractor popUpInteractor;
        /// <summary>
        /// Static, so one flag is shared by all instances; this class only resets it to false when
        /// a popup disappears.
        /// </summary>
        public static bool IsAnyAppeared { get; set; } = false;
        public GeneralItemSelectionPopUpView(List<GeneralPopUpItemModel> Items, IPopUpInteractor popUpInteractor, string title)
        {
            AllItems = new ObservableCollection<GeneralPopUpItemModel>(Items);
            this.Items = new ObservableCollection<GeneralPopUpItemModel>(Items);
            this.popUpInteractor = popUpInteractor;
            PopUpTitle = title;
            InitializeComponent();
            SetListViewHeight();
            BindingContext = this;
        }

        void SetListViewHeight()
        {
            // The height grows with the full item count up to the screen height less a scaled 200.
            // Rows take GetScaledSize(80) on Android and GetScaledSize(74) elsewhere, plus
            // GetScaledSize(90) for the fixed parts. For example, 5 rows on Android request 5 ×
            // GetScaledSize(80) + GetScaledSize(90), unless that exceeds the maximum.
            var maximumHeight = MyDevice.ScreenHeight - MyDevice.GetScaledSize(200);

            if (Device.RuntimePlatform == "Android")
            {
                if (AllItems.Count * MyDevice.GetScaledSize(80) + MyDevice.GetScaledSize(90) > maximumHeight)
                {
                    ContainerStackLayout.HeightRequest = maximumHeight;
                }
                else
                {
                    ContainerStackLayout.HeightRequest = AllItems.Count * MyDevice.GetScaledSize(80) +
                                                         MyDevice.GetScaledSize(90);
                }
            }
            else
            {
                if (AllItems.Count * MyDevice.GetScaledSize(74) + MyDevice.GetScaledSize(90) > maximumHeight)
                {
                    ContainerStackLayout.HeightRequest = maximumHeight;
                }
                else
                {
                    ContainerStackLayout.HeightRequest = AllItems.Count * MyDevice.GetScaledSize(74) +
                                                         MyDevice.GetScaledSize(90);
                }
            }

        }

        async void PopUpListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the previous choice first keeps the IsSelected flag on at most one item in
            // Items.
            var v = Items.FirstOrDefault(arg => arg.IsSelected == true);
            if (v != null)
            {
                v.IsSelected = false;
            }

            // The item is matched by Name, so when names repeat, the first one in Items gets the
            // flag.
            Items.FirstOrDefault(arg => arg.Name == (e.SelectedItem as GeneralPopUpItemModel).Name).IsSelected = true;
            popUpInteractor.OnItemSelected(e.SelectedItem as GeneralPopUpItemModel);
            // False turns off the closing animation.
            await PopupNavigation.Instance.PopAsync(false);

        }
        void Cancel_Tapped(object sender, EventArgs e)
        {
            SelectedItem = null;
            Device.BeginInvokeOnMainThread(async () =>
            {
                await PopupNavigation.Instance.PopAsync(false);
            });

        }

        void SearchBarEntry_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                // An empty or whitespace query reuses the AllItems instance itself rather than a
                // copy.
                Items = AllItems;
            }
            else
            {
                // This is a case-insensitive substring match on Name, followed by sorting by Name.
                // For example, "ar" keeps "Park" and "Garden" and returns them as "Garden",
                // "Park".
                var v = AllItems.Where(arg => arg.Name.ToLower().Contains(e.NewTextValue.ToLower())).ToList().OrderBy(arg => arg.Name);

                Items = new ObservableCollection<GeneralPopUpItemModel>(v);
            }

            // Items is a plain property without change notification, so the list must be pointed
            // at the new collection explicitly.
            PopUpListView.ItemsSource = Items;
        }

        protected override void OnDisappearing()
        {
            IsAnyAppeared = false;
            Dispose();
            base.OnDisappearing();
        }

        public void Dispose()
        {

        }

        protected override bool OnBackButtonPressed()
        {

            try
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await PopupNavigation.Instance.PopAsync(false);
                });
            }
            catch (Exception e)
            {
                Crashes.TrackError(e);

            }


            // Returning true suppresses the default back handling, which leaves closing to the
            // queued PopAsync.
            return true;
        }
        protected override Task OnAppearingAnimationEndAsync()
        {
            // Fades the content in once the opening animation has finished.
            return Content.FadeTo(1);
        }

        protected override Task OnDisappearingAnimationBeginAsync()
        {
            // Fades the content out as the closing animation starts.
            return Content.FadeTo(0);
        }
    }

    /// <summary>
    /// Both properties carry [Ignore], so SQLite leaves them out of the tables of any deriving
    /// class.
    /// </summary>
    public abstract class GeneralPopUpItemModel
    {
        [Ignore]
        public string Name { get; set; }
        [Ignore]
        public bool IsSelected { get; set; }
    }
}
