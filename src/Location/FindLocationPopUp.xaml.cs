/*
 * Shows a popup listing the branches from BranchHelper.BranchList, with the page as its own
 * binding context. Tapping a branch dials its phone number, and the close gesture or back button
 * pops the popup.
 */
using System;
using System.Collections.Generic;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio.Location {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FindLocationPopUp : PopupPage, IDisposable {
		private async void CloseTapGestureRecognizer_OnTapped(object sender, EventArgs e) {
			await PopupNavigation.Instance.PopAsync();
		}

		public List<Branch> Branches { get; set; }

		public FindLocationPopUp() {
			// Branches is set before BindingContext, so the bindings read the filled list when the
			// context is assigned.
			Branches = BranchHelper.BranchList;
			InitializeComponent();
			BindingContext = this;
		}

		public void Dispose() {}

		protected override void OnDisappearing() {
			Dispose();
			base.OnDisappearing();
		}

		private void LocationListView_OnItemTapped(object sender, ItemTappedEventArgs e) {
			var branch = LocationListView.SelectedItem as Branch;
			if (branch != null) {
				// Whitespace is removed so that "01 23" becomes "tel:0123".
				Device.OpenUri(new Uri("tel:" + System.Text.RegularExpressions.Regex.Replace(branch.PhoneNumber, @"\s+", "")));
			}
		}

		protected override bool OnBackButtonPressed() {
			PopupNavigation.Instance.PopAsync();
			// Returning true marks the back press as handled, so only the popup closes.
			return true;
		}
	}
}
