/*
 * Shows one cached image inside a border layout, driven by two bindable properties. ImageName sets
 * the image source, and ImageBound sizes the image and places it as the layout's only child at the
 * given bounds. The image is created in the constructor but enters the layout only when ImageBound
 * changes, and Dispose detaches it again.
 */
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace fenravio.Common
{
	public class ImageButton : BorderAbsoluteLayout, System.IDisposable
	{
		public static readonly BindableProperty ImageNameProperty =
			BindableProperty.Create (
				propertyName: "ImageName",
				returnType: typeof (string),
				declaringType: typeof (BorderAbsoluteLayout),
				defaultValue: default (string),
				defaultBindingMode: BindingMode.OneWay,
				validateValue: null,
				propertyChanged: OnImageNameChanged
			);

		/// <summary>
		/// Created once per instance; both change handlers write to it, and Dispose removes it from
		/// Children and sets it to null.
		/// </summary>
		private CachedImage _image;

		public string ImageName
		{
			get { return (string)GetValue (ImageNameProperty); }
			set { SetValue (ImageNameProperty, value); }
		}

		static void OnImageNameChanged (BindableObject bindable, object oldvalue, object newvalue)
		{
			var ctrl = bindable as ImageButton;
			// Null, empty or whitespace names are ignored, so the image keeps showing its previous
			// source.
			if (!string.IsNullOrWhiteSpace (newvalue as string))
			{
				ctrl._image.Source = newvalue as string;
			}
		}

		public static readonly BindableProperty ImageBoundProperty =
			BindableProperty.Create (
				propertyName: "ImageBound",
				returnType: typeof (Rectangle),
				declaringType: typeof (BorderAbsoluteLayout),
				defaultValue: default (Rectangle),
				defaultBindingMode: BindingMode.OneWay,
				validateValue: null,
				propertyChanged: OnImageBoundChanged
			);

		public Rectangle ImageBound
		{
			get { return (Rectangle)GetValue (ImageBoundProperty); }
			set { SetValue (ImageBoundProperty, value); }
		}

		static void OnImageBoundChanged (BindableObject bindable, object oldvalue, object newvalue)
		{
			var ctrl = bindable as ImageButton;
			if (newvalue != null)
			{
				var newRectValue = (Rectangle)newvalue;
				ctrl._image.WidthRequest = newRectValue.Width;
				ctrl._image.HeightRequest = newRectValue.Height;

				// Clearing first keeps the image as the sole child, so each bound change re-places
				// it instead of adding it twice.
				ctrl.Children.Clear ();
				ctrl.Children.Add (ctrl._image, newRectValue);
			}
		}

		public ImageButton ()
		{
			// Downloaded images stay in the FFImageLoading cache for 30 days.
			_image = new CachedImage () { CacheDuration = System.TimeSpan.FromDays (30) };
		}

		public  void Dispose()
		{
			Children.Remove (_image);
			_image = null;
		}
	}
}
