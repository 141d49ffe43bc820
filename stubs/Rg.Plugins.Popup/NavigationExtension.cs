// Stand-in for the Rg.Plugins.Popup package: PopPopupAsync on a page's Navigation, which closes the top popup.
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Extensions
{
	public static class NavigationExtension
	{
		public static Task PopPopupAsync(this INavigation navigation)
		{
			return PopupNavigation.Instance.PopAsync();
		}
	}
}
