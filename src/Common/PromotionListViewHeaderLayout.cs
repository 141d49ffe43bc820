/*
 * Builds a fixed header for the promotion detail list from the promotion selected on the shared
 * device state: a scaled image, then a bold title label and a plain description label. The content
 * is read once at construction, so a later change of the selected promotion does not show here.
 * Dispose releases the image source and empties the children.
 */
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace fenravio.Common
{
    /// <summary>
    /// Header of the promotion detail list: the image, title and description of
    /// MyDevice.SelectedPromotion, which must be set before construction.
    /// </summary>
    public class PromotionListViewHeaderLayout : StackLayout
    {
        private CustomizableListView _listView;
        private readonly CachedImage _promotionImage;

        public PromotionListViewHeaderLayout(CustomizableListView listView)
        {
            _listView = listView;
            WidthRequest = MyDevice.ScreenWidth;
            Padding = new Thickness(MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(10));
            BackgroundColor = Color.White;

            var promotion = MyDevice.SelectedPromotion;

            _promotionImage = new CachedImage
            {
                WidthRequest = MyDevice.GetScaledSize(600),
                HeightRequest = MyDevice.GetScaledSize(300),
                Aspect = Aspect.AspectFit
            };
            // Both locations of the same picture are keyed by the promotion's image id plus
            // ".jpg". For image id "abc", the resource name is "<brand
            // folder>.SavedImages.abc.jpg" and the file path is "<root>/SavedImages/abc.jpg".
            var imageName = MyDevice.BrandFolderName + ".SavedImages." + promotion.ImageId + ".jpg";
            var imagePath = ImageModel.mRootFolderPath + "/SavedImages/" + promotion.ImageId + ".jpg";
            ImageModel.SetImageSource(_promotionImage, promotion.ImageId + ".jpg", imagePath, imageName);

            Children.Add(_promotionImage);
            Children.Add(new Label { Text = promotion.Title, FontAttributes = FontAttributes.Bold });
            Children.Add(new Label { Text = promotion.Description });
        }

        public void Dispose()
        {
            _promotionImage.Source = null;
            _listView = null;
            Children.Clear();
        }
    }
}
