// Stand-in for the Plugin.ExternalMaps package: navigating to a place prints it on the stand-in phone's output.
using System.Globalization;
using System.Threading.Tasks;
using Plugin.ExternalMaps.Abstractions;

namespace Plugin.ExternalMaps.Abstractions
{
	public enum NavigationType
	{
		Default
	}

	public interface IExternalMaps
	{
		Task<bool> NavigateTo(string name, double latitude, double longitude, NavigationType navigationType);
	}
}

namespace Plugin.ExternalMaps
{
	public static class CrossExternalMaps
	{
		public static IExternalMaps Current { get; } = new PhoneMaps();
	}

	class PhoneMaps : IExternalMaps
	{
		/// <summary>
		/// Unlike the real plugin, opens no maps app: it prints, ignores navigationType and returns
		/// true.
		/// </summary>
		public Task<bool> NavigateTo(string name, double latitude, double longitude, NavigationType navigationType)
		{
			Phone.Phone.Print(string.Format(CultureInfo.InvariantCulture, "[maps] {0} at {1}, {2}", name, latitude, longitude));
			return Task.FromResult(true);
		}
	}
}
