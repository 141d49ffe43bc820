// Stand-in for the Rg.Plugins.Popup package: ScaleAnimation and MoveAnimationOptions, the popup animation settings; the stand-in phone shows popups without animating them.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Enums
{
	public enum MoveAnimationOptions
	{
		Center,
		Bottom
	}
}

namespace Rg.Plugins.Popup.Animations
{
	public class ScaleAnimation
	{
		public Enums.MoveAnimationOptions PositionIn { get; set; }
		public double ScaleIn { get; set; }
		public double ScaleOut { get; set; }
		public uint DurationIn { get; set; }
		public Easing EasingIn { get; set; }
	}
}
