// Stand-in for the FFImageLoading.Forms package: CachedImage, an Image with the caching and loading settings the app sets; the stand-in phone shows its source like any image.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
	public class CachedImage : Image
	{
		public TimeSpan CacheDuration { get; set; }
		public bool DownsampleToViewSize { get; set; }
		public int RetryCount { get; set; }
		public int RetryDelay { get; set; }
		public bool BitmapOptimizations { get; set; }
		public bool FadeAnimationEnabled { get; set; }
		public ImageSource LoadingPlaceholder { get; set; }
		public List<object> Transformations { get; } = new List<object>();
	}
}
