/*
 * Carousel view that shows the bundled logo.png stretched with Aspect.Fill across the full screen
 * width and a scaled height of 280.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using FFImageLoading.Forms;
using fenravio.Common.Views;
using Microsoft.AppCenter.Crashes;
using fenravio.Common.Utilities;

namespace fenravio.Views
{
    /// <summary>
    /// Preserve keeps every member from being stripped by the Xamarin linker.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class CategoryNoPromotionView : BaseCarouselView
    {
        private readonly Image _nopromotionImage;

        public CategoryNoPromotionView()
        {
            WidthRequest = MyDevice.ScreenWidth;
            HeightRequest = MyDevice.GetScaledSize(280);

            _nopromotionImage = new Image
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(280),
                Source = "logo.png",
                Aspect = Aspect.Fill,
            };

            Children.Add(_nopromotionImage, new Point(0, 0));
        }


        /// <summary>
        /// Only clears the image source; the image stays a child of this view.
        /// </summary>
        public override void Dispose()
        {
            _nopromotionImage.Source = null;
        }

    }

}
