/*
 * Shows one ImageSource in a fixed-size carousel slot. The CachedImage is sized once in the
 * constructor, takes a new source each time the binding context changes, and lets go of it in
 * Dispose.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using fenravio.Common.Utilities;
using FFImageLoading.Forms;

namespace fenravio.Common.Views
{
    /// <summary>
    /// One image of the product detail carousel. The BindingContext is the ImageSource to show.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ProductDetailImageView : BaseCarouselView
    {
        private readonly CachedImage _productImage;

        public ProductDetailImageView()
        {
            // The same size as the carousel on ProductDetailPage.
            WidthRequest = MyDevice.ScreenWidth;
            HeightRequest = MyDevice.GetScaledSize(445);

            _productImage = new CachedImage
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(445),
                Aspect = Aspect.AspectFit
            };

            Children.Add(_productImage, new Point(0, 0));
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            var imageSource = BindingContext as ImageSource;
            // Anything that is not an ImageSource, null included, leaves the image already shown
            // in place.
            if (imageSource == null)
            {
                return;
            }

            _productImage.Source = imageSource;
        }

        public override void Dispose()
        {
            // Source is cleared first because setting BindingContext to null next runs
            // OnBindingContextChanged, which sees no ImageSource and returns without setting an
            // image again.
            _productImage.Source = null;
            BindingContext = null;
        }
    }
}
