// Stand-in for the Rg.Plugins.Popup package: PopupNavigation, which puts popup pages on the stand-in phone's overlays and takes them off again.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;

namespace Rg.Plugins.Popup.Services
{
	public interface IPopupNavigation
	{
		IReadOnlyList<PopupPage> PopupStack { get; }
		Task PushAsync(PopupPage page, bool animate = true);
		Task PopAsync(bool animate = true);
		Task PopAllAsync(bool animate = true);
	}

	public static class PopupNavigation
	{
		public static IPopupNavigation Instance { get; } = new PhonePopupNavigation();
	}

	// The stand-in phone's overlays are the popup stack, so a popup the phone closes itself (hardware back) leaves it too.
	class PhonePopupNavigation : IPopupNavigation
	{
		public IReadOnlyList<PopupPage> PopupStack => Phone.Phone.Overlays.OfType<PopupPage>().ToList();

		public async Task PushAsync(PopupPage page, bool animate = true)
		{
			Phone.Phone.Overlays.Add(page);
			page.SendAppearing();
			await page.SendAppearingAnimationEndAsync();
		}

		public Task PopAsync(bool animate = true)
		{
			var page = PopupStack.LastOrDefault();
			return page == null ? Task.CompletedTask : RemovePageAsync(page);
		}

		public async Task PopAllAsync(bool animate = true)
		{
			foreach (var page in PopupStack.Reverse())
				await RemovePageAsync(page);
		}

		async Task RemovePageAsync(PopupPage page)
		{
			if (!Phone.Phone.Overlays.Contains(page))
				return;
			await page.SendDisappearingAnimationBeginAsync();
			Phone.Phone.Overlays.Remove(page);
			page.SendDisappearing();
		}
	}
}
