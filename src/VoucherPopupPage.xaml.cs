/*
 * A popup with no logic of its own, which closes itself with an animation when its close button or
 * the back button is pressed.
 */
using System;
using fenravio.Common.Utilities;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Enums;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenravio
{
	[XamlCompilation (XamlCompilationOptions.Skip)]
	public partial class VoucherPopupPage : PopupPage
	{
		public VoucherPopupPage ()
		{
			InitializeComponent ();
		}

		public async void CloseButton_Clicked(object sender, EventArgs e)
		{
			await PopupNavigation.Instance.PopAsync(true);
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning true stops the platform's default back handling.
			PopupNavigation.Instance.PopAsync(true);
			return true;
		}
	}
}
