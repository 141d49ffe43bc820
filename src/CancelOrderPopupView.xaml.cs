/*
 * Shows a popup for picking a reason to cancel one order by id. Changing the picker enables a
 * free-text field only for the last reason. The send handler passes the chosen reason or the typed
 * text to OrderModel.CancelOrder, closes the popup, and then either starts a reorder or navigates
 * back.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using fenravio.Models.Remote;
using fenravio.Common.Utilities;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Plugin.Media.Abstractions;

namespace fenravio
{	
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class CancelOrderPopupView : PopupPage, IDisposable
	{
		private MediaFile _prescriptionMedia;
		private string orderId;

		private List<string> reasonsList = new List<string>
		{
			"Late Delivery",
			"Out of Stock Items",
			"Going Out",
			"Ordered Twice",
			"Adding Additional Items",
			"Other"
		};

		public CancelOrderPopupView (string id)
		{
			InitializeComponent();
			orderId = id;

			ReasonPicker.ItemsSource = reasonsList;

			ReasonPicker.SelectedIndexChanged += ReasonPicker_SelectedIndexChanged;

			// Set after subscribing so the handler runs and the text field starts disabled.
			ReasonPicker.SelectedIndex = 0;
		}

		void ReasonPicker_SelectedIndexChanged (object sender, EventArgs e)
		{
			// Index 5 is "Other", the only reason that accepts typed text.
			if (ReasonPicker.SelectedIndex == 5) {
				ProductName.Opacity = 1;
				ProductName.IsEnabled = true;
			} else {
				ProductName.Opacity = 0.6;
				ProductName.IsEnabled = false;
				// Clearing the text makes the later empty-text check send the list entry instead.
				ProductName.Text = "";
			}
		}

		protected override void OnDisappearing ()
		{
			Dispose ();

			base.OnDisappearing ();
		}

		public void Dispose()
		{           

		}

		async void CancelClicked (object sender, EventArgs e)
		{
			await PopupNavigation.Instance.PopAsync(true);
		}

		async void SendClicked (object sender, EventArgs e)
		{
			MyDevice.rootPage.ShowLoading ();

			// For "Adding Additional Items", the order is cancelled and a reorder starts instead
			// of navigating back.
			if (ReasonPicker.SelectedIndex == 4) {
				await OrderModel.CancelOrder (orderId, ProductName.Text == string.Empty ? reasonsList [ReasonPicker.SelectedIndex] : ProductName.Text);
				await PopupNavigation.Instance.PopAsync (true);

				(Application.Current.MainPage as ReceiptView).ReorderFromCancelled ();

				return;
			}

			if (ReasonPicker.SelectedIndex == 5) {
				if (string.IsNullOrWhiteSpace (ProductName.Text)) {
					// An "Other" choice with blank text sends a fixed marker, not "Other".
					await OrderModel.CancelOrder (orderId, "CancelledByUser");
				} else {
					await OrderModel.CancelOrder (orderId, ProductName.Text);
				}
			} else {
				await OrderModel.CancelOrder (orderId, ProductName.Text == string.Empty ? reasonsList [ReasonPicker.SelectedIndex] : ProductName.Text);
			}				

			MyDevice.rootPage.HideLoading ();

			await PopupNavigation.Instance.PopAsync(true);
			MyDevice.rootPage.GoBack (false);
		}
	}
}
