using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using FFImageLoading.Forms;

namespace fenravio.Common.Views
{
    /// <summary>
    /// One promotion banner of the categories page carousel. The BindingContext is the Promotion;
    /// tapping the banner opens that promotion.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class CategoryPromotionView : BaseCarouselView
    {
        private readonly CachedImage _promotionImage;
        private TapGestureRecognizer _tapGestureRecognizer;

        private Promotion _promotion => BindingContext as Promotion;

        public CategoryPromotionView()
        {
            // Each instance registers itself once in the header's shared list, which disposes
            // them with the carousel.
            if (MainCategoryListHeaderLayout.CategoryPromotionViews == null)
            {
                MainCategoryListHeaderLayout.CategoryPromotionViews = new List<CategoryPromotionView>();
            }

            if (!MainCategoryListHeaderLayout.CategoryPromotionViews.Contains(this))
            {
                MainCategoryListHeaderLayout.CategoryPromotionViews.Add(this);
            }

            // The same size as the carousel slot of MainCategoryListHeaderLayout.
            WidthRequest = MyDevice.ScreenWidth;
            HeightRequest = MyDevice.GetScaledSize(280);

            _promotionImage = new CachedImage
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(280),
                CacheDuration = TimeSpan.FromDays(30),
                Aspect = Aspect.AspectFill
            };

            Children.Add(_promotionImage, new Point(0, 0));

            _tapGestureRecognizer = new TapGestureRecognizer();
            _tapGestureRecognizer.Tapped += OnPromotionTapped;
            GestureRecognizers.Add(_tapGestureRecognizer);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (_promotion == null)
            {
                return;
            }

            // The image is found the same way as in PromotionCell: a saved file named after
            // ImageId, or the embedded resource of that name.
            var imageName = MyDevice.BrandFolderName + ".SavedImages." + _promotion.ImageId + ".jpg";
            var imagePath = ImageModel.mRootFolderPath + "/SavedImages/" + _promotion.ImageId + ".jpg";
            ImageModel.SetImageSource(_promotionImage, _promotion.ImageId + ".jpg", imagePath, imageName);
        }

        private void OnPromotionTapped(object sender, EventArgs e)
        {
            if (_promotion == null)
            {
                return;
            }

            // The detail page reads SelectedPromotion when it is built.
            MyDevice.SelectedPromotion = _promotion;
            MyDevice.rootPage.LoadPromotionDetailPage();
        }

        public override void Dispose()
        {
            if (_tapGestureRecognizer != null)
            {
                _tapGestureRecognizer.Tapped -= OnPromotionTapped;
                GestureRecognizers.Remove(_tapGestureRecognizer);
                _tapGestureRecognizer = null;
            }

            _promotionImage.Source = null;
            BindingContext = null;
        }
    }
}
