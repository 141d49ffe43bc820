// Stand-in for the Plugin.Connectivity package: the stand-in phone is always online.
namespace Plugin.Connectivity.Abstractions
{
	public interface IConnectivity
	{
		bool IsConnected { get; }
	}
}

namespace Plugin.Connectivity
{
	public static class CrossConnectivity
	{
		public static Abstractions.IConnectivity Current { get; } = new PhoneConnectivity();
	}

	class PhoneConnectivity : Abstractions.IConnectivity
	{
		public bool IsConnected => true;
	}
}
