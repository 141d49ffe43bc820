// Stand-in for the FFImageLoading.Transformations package: the tint and circle transformations the app puts on its images; the stand-in phone shows images by name, so they only keep their settings.
namespace FFImageLoading.Transformations
{
	public class TintTransformation
	{
		readonly int _r, _g, _b, _a;

		public TintTransformation(int r, int g, int b, int a)
		{
			_r = r;
			_g = g;
			_b = b;
			_a = a;
		}

		public bool EnableSolidColor { get; set; }
	}

	public class CircleTransformation
	{
	}
}
