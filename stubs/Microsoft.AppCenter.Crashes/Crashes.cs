// Stand-in for the Microsoft.AppCenter.Crashes package: TrackError prints the reported error on the stand-in phone's output.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Crashes
{
	public static class Crashes
	{
		public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
		{
			Phone.Phone.Print("[error] " + exception.GetType().Name + ": " + exception.Message);
		}
	}
}
