/*
 * Shows a popup list of outlets so the user can pick a location, either by tapping a list row or
 * by pressing a button whose AutomationId holds the outlet's objectId. Both paths resolve the
 * chosen remote Outlet to its locally stored OutletClass through OutletClass.Table.Read(), pass
 * that record to LocationPage.DoSelectLocationPicker and then close the popup. If no local record
 * matches, nothing is passed on and the popup stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using fenravio.Common;
using Button = Xamarin.Forms.Button;
using Label = Xamarin.Forms.Label;

namespace fenravio.Location
{
	[XamlCompilation (XamlCompilationOptions.Skip)]
	public partial class SelectLocationPickerPage : PopupPage
	{
		public List<Outlet> Outlets { get; set; }

		private double _height;
		private double _width;


		public SelectLocationPickerPage (List<Outlet> outlets)
		{			
			InitializeComponent ();

			// Set before the binding context, since Outlets raises no change notice.
			Outlets = outlets;

			// The page is its own binding context, so XAML bindings resolve against its properties
			// such as Outlets.
			BindingContext = this;

			_height = MyDevice.ScreenHeight;
			_width = MyDevice.ScreenWidth;
		}


		private void OnClicked(object sender, EventArgs e)
		{
		}

		protected override async void OnAppearing()
		{			
			base.OnAppearing();
		}

		private void OnLocationSelected(object sender, ItemTappedEventArgs e)
		{
			if (e.Item != null)
			{
				var outlet = e.Item as Outlet;

				if (outlet != null)
				{
					OutletClass outletLocal = null;

					// If the table or the read result is null, outletLocal stays null and the
					// check below returns early.
					OutletClass.Table?.Read()?.TryGetValue(outlet.objectId, out outletLocal);

					if (outletLocal == null)
						return;

					LocationPage.DoSelectLocationPicker(outletLocal);

					((ListView) sender).SelectedItem = null;

					// The popup closes only after the location has been handed on.
					PopupNavigation.Instance.PopAsync(true);
				}
			}
		}
	
		/// <summary>
		/// Matches the AutomationId against Outlets first, so an id not in the list does nothing.
		/// </summary>
		private void LocationSelected_Clicked(object sender, EventArgs e)
		{		
			var button = sender as Button;
			var id = button.AutomationId;

			var outlet = Outlets.FirstOrDefault(x => x.objectId == id);

			if (outlet != null)
			{
				OutletClass outletLocal = null;

				OutletClass.Table?.Read()?.TryGetValue(outlet.objectId, out outletLocal);

				if (outletLocal == null)
					return;

				LocationPage.DoSelectLocationPicker(outletLocal);				

				PopupNavigation.Instance.PopAsync(true);
			}		
						
		}

		private void Cancel_Clicked(object sender, EventArgs e)
		{
			PopupNavigation.Instance.PopAsync(true);
		}

		/// <summary>
		/// Returning true marks the back press as handled, so the popup is closed through
		/// PopupNavigation.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			PopupNavigation.Instance.PopAsync(true);
			return true;
		}
	}
}
