/*
 * Asks the user in a confirm dialog whether they want to rate the app, naming the App Store or the
 * Play Store by platform. Answering Yes sends iOS to the in-app review request and other platforms
 * to the store review page. The dialog handle is kept so the callback can dispose it.
 */
using System;
using Acr.UserDialogs;
using Plugin.StoreReview;
using Xamarin.Forms;

namespace fenravio
{
    public class RateUsDialogManager
    {
        IDisposable disposable;

        /// <summary>
        /// Runs as the dialog's OnAction with true for Yes; the dialog is disposed on either
        /// answer.
        /// </summary>
        void RateUsPopupReturned(bool obj)
        {
            if (obj == true)
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    CrossStoreReview.Current.RequestReview();
                }
                else
                {
                    CrossStoreReview.Current.OpenStoreReviewPage("com.example.storeapp");
                }
            }
            disposable.Dispose();
        }

        public void OpenRateUsPopup()
        {
            string appPlatform = "App Store";

            if (Device.RuntimePlatform == Device.Android)
            {
                appPlatform = "Play Store";
            }

            var config = new ConfirmConfig
            {
                Message = $"Would you like to rate us on {appPlatform}?",
                Title = "Rate us",
                OkText = "Yes",
                CancelText = "Later",
                OnAction = RateUsPopupReturned
            };

            // Confirm returns the handle that the callback disposes after the user answers.
            disposable = UserDialogs.Instance.Confirm(config);
        }
    }
}
