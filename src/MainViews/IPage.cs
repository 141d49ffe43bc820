/*
 * Serves as the base page for the app's screens: it sizes itself to the device screen and turns on
 * the iOS safe area. It routes the hardware back button through the app-wide loading dialog and
 * popup state kept on MyDevice.rootPage. When it disappears, it tears down its cached cells and
 * content and forces garbage collection, except during a photo capture.
 */
using System;
using Xamarin.Forms;
using fenravio.Common;
using fenravio.Models.Remote;
using System.Linq;
using Rg.Plugins.Popup.Services;
using fenravio.Common.Utilities;
using fenravio.Common.ViewCells;
using fenravio.Models.Local;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using MR.Gestures;

namespace fenravio.MainViews
{
    public class IPage : Xamarin.Forms.ContentPage
    {
        #region Layout&Header

        public MR.Gestures.RelativeLayout mMainLayout;
        public MR.Gestures.RelativeLayout mMidLayout;
        public MenuLayout mMenuLayout;
        public CartLayout mCartLayout;
        public Raspberry.Common.Views.Header Header;

        public fenravio.Common.Headers.Search search;

        #endregion

        /// <summary>
        /// While this is set, OnDisappearing returns early, so the page keeps its content.
        /// </summary>
        public bool OnPauseBecauseTakePhoto;

        public IPage()
        {
            On<iOS>().SetUseSafeArea(true);
            WidthRequest = MyDevice.ScreenWidth;
            HeightRequest = MyDevice.ScreenHeight;
            
        }

        async void Exit()
        {
            AlertClass alert = AlertModel.GetAlert(AlertType.ExitAppAlert);
            if (await DisplayAlert(alert.Title, alert.Message, alert.OkText, alert.CancelText))
                DependencyService.Get<INativeMethods>().CloseApp();
        }

        /// <summary>
        /// Every branch returns true, so the platform never handles back itself. Checks run in
        /// order: loading dialog, custom popup queue, Rg popup stack, then page navigation.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (MyDevice.rootPage.loadingDialog.IsShowing)
                return true;
            
            if (MyDevice.rootPage.PopupQueue.Count > 0)
            {
                CustomPopup last = MyDevice.rootPage.PopupQueue.LastOrDefault();
                last.Destroy();
                return true;
            }
            else if (PopupNavigation.Instance.PopupStack.Count() > 0)
            {
                // A popup that doesn't close on a background click still takes the press, so back
                // does nothing while it is on top.
                if (PopupNavigation.Instance.PopupStack.LastOrDefault().CloseWhenBackgroundIsClicked)
                    PopupNavigation.Instance.PopupStack.LastOrDefault().SendBackButtonPressed();
                return true;
            }
            else
            {
                // On BrowseCategoriesPage, back asks whether to exit instead of navigating.
                if (this is BrowseCategoriesPage)
                    Exit();
                else
                    MyDevice.rootPage.GoBack();
                return true;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (OnPauseBecauseTakePhoto)
                return;

            foreach (CartCellNew cell in CartCellNew.BuiltCells)
            {
                cell.Dispose();
            }

            CartCellNew.BuiltCells.Clear();
            
            // Dropping Content releases the view tree so the collections below can reclaim it.
            Content = null;
            MyDevice.fastCellCache.FlushAllCaches();
            if (MyDevice.fastGridCellCache != null)
                MyDevice.fastGridCellCache.FlushAllCaches();

            GC.Collect(0);
            MyDevice.collectCounter++;

            //we don't have to collect every time 
            //collecting all  from generation 0 to Max takes time so we shouldn't do this very often
            if(MyDevice.collectCounter % 2 == 0)
                GC.Collect(GC.MaxGeneration);
        }
    }
}
