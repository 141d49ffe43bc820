// Stand-in for the Microsoft.AppCenter.Analytics package: TrackEvent prints the event on the stand-in phone's output.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static void TrackEvent(string name, IDictionary<string, string> properties)
		{
			var details = " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
			Phone.Phone.Print("[analytics] " + name + details);
		}
	}
}
