// Stand-in for the MR.Gestures package: layouts and a list with the touch events the app handles; the stand-in phone's `tap` on an AbsoluteLayout is a finger down and up.
using System;

namespace MR.Gestures
{
	public class DownUpEventArgs : EventArgs
	{
	}

	public enum Direction
	{
		NotClear,
		Left,
		Right
	}

	public class SwipeEventArgs : EventArgs
	{
		public Direction Direction { get; }
	}

	public class AbsoluteLayout : Xamarin.Forms.AbsoluteLayout, Phone.ITappable
	{
		public event EventHandler<DownUpEventArgs> Down;
		public event EventHandler<DownUpEventArgs> Up;

		public void Tap()
		{
			Down?.Invoke(this, new DownUpEventArgs());
			Up?.Invoke(this, new DownUpEventArgs());
		}
	}

	public class RelativeLayout : Xamarin.Forms.RelativeLayout
	{
		public event EventHandler<SwipeEventArgs> Swiped;
	}

	public class ListView : Xamarin.Forms.ListView
	{
	}
}
