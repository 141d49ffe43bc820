// Stand-in for the Plugin.Media package: MediaFile, the type of a picked photo; the app only declares a field of it.
namespace Plugin.Media.Abstractions
{
	public class MediaFile
	{
	}
}
