using System;
using Xamarin.Forms;

namespace Raspberry.Common.Views
{
	/// <summary>
	/// Colour animations for views. Declared in this namespace so that Header's ViewExtensions
	/// calls bind here rather than to Xamarin.Forms.ViewExtensions.
	/// </summary>
	public static class ViewExtensions
	{
		/// <summary>
		/// True while a ShiftColorTo animation is running; only one runs at a time.
		/// </summary>
		public static bool isShiftColorToWorking;

		/// <summary>
		/// Shifts a colour from fromColor to toColor and back again, repeatCount times, handing
		/// every step to callback. Each one-way shift takes length milliseconds.
		/// </summary>
		public static void ShiftColorTo(this VisualElement self, Color fromColor, Color toColor, Action<Color> callback, uint length = 250, Easing easing = null, int repeatCount = 1)
		{
			isShiftColorToWorking = true;

			Func<double, Color> transform = t =>
				Color.FromRgba(fromColor.R + t * (toColor.R - fromColor.R),
					fromColor.G + t * (toColor.G - fromColor.G),
					fromColor.B + t * (toColor.B - fromColor.B),
					fromColor.A + t * (toColor.A - fromColor.A));

			var animation = new Animation();
			// Each repetition is a shift there and back, so the colour ends where it started.
			double part = 1.0 / (repeatCount * 2);
			for (int i = 0; i < repeatCount; i++)
			{
				double begin = i * 2 * part;
				animation.Add(begin, begin + part, new Animation(t => callback(transform(t)), 0, 1, easing));
				animation.Add(begin + part, begin + 2 * part, new Animation(t => callback(transform(t)), 1, 0, easing));
			}

			animation.Commit(self, "ShiftColorTo", 16, (uint)(length * repeatCount * 2), Easing.Linear,
				(v, cancelled) => isShiftColorToWorking = false);
		}
	}
}
