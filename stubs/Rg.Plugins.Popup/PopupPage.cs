// Stand-in for the Rg.Plugins.Popup package: PopupPage, the page type the app's popups derive from; the stand-in phone shows it above the main page.
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Animations;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
	public class PopupPage : ContentPage
	{
		public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
			BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

		public bool CloseWhenBackgroundIsClicked
		{
			get { return (bool)GetValue(CloseWhenBackgroundIsClickedProperty); }
			set { SetValue(CloseWhenBackgroundIsClickedProperty, value); }
		}

		public ScaleAnimation Animation { get; set; }

		// The stand-in phone has no tap on the shade around a popup, so these two are never raised there.
		public event EventHandler BackgroundClicked;

		protected virtual bool OnBackgroundClicked()
		{
			return CloseWhenBackgroundIsClicked;
		}

		protected virtual Task OnAppearingAnimationEndAsync()
		{
			return Task.CompletedTask;
		}

		protected virtual Task OnDisappearingAnimationBeginAsync()
		{
			return Task.CompletedTask;
		}

		internal Task SendAppearingAnimationEndAsync()
		{
			return OnAppearingAnimationEndAsync();
		}

		internal Task SendDisappearingAnimationBeginAsync()
		{
			return OnDisappearingAnimationBeginAsync();
		}
	}
}
