// Stand-in for the FFImageLoading.Transformations package: the tint and circle transformations the app puts on its images; the stand-in phone shows images by name, so they take their settings and do nothing with them.
namespace FFImageLoading.Transformations
{
	public class TintTransformation
	{
		public TintTransformation(int r, int g, int b, int a)
		{
		}

		public bool EnableSolidColor { get; set; }
	}

	public class CircleTransformation
	{
	}
}
