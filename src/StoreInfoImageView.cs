/*
 * Full-width header image cell whose picture URL comes from its BindingContext. Each instance
 * registers itself in the shared StoreInfoListHeaderView.StoreInfoImageViews list. The image
 * source follows binding changes until Dispose clears both.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using fenravio.Common.Utilities;
using FFImageLoading.Forms;
using System.Collections.Generic;

namespace fenravio
{
    [Preserve(AllMembers = true)]
    public class StoreInfoImageView : fenravio.Common.Views.BaseCarouselView
    {
        readonly CachedImage _headerImage;
        private string _imageURL
        {
            get
            {
                // A BindingContext that is not a string makes this cast throw.
                return (string)BindingContext;
            }
        }

        public StoreInfoImageView()
        {
            if (fenravio.Common.StoreInfoListHeaderView.StoreInfoImageViews == null)
            {
                fenravio.Common.StoreInfoListHeaderView.StoreInfoImageViews = new List<StoreInfoImageView>();
            }

            // The Contains check keeps an instance from being listed twice.
            if(!fenravio.Common.StoreInfoListHeaderView.StoreInfoImageViews.Contains(this))
            {
                fenravio.Common.StoreInfoListHeaderView.StoreInfoImageViews.Add(this);
            }



            WidthRequest = MyDevice.ScreenWidth;
            HeightRequest = MyDevice.GetScaledSize(462);

            _headerImage = new CachedImage
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(462),
                Source = _imageURL,
                Aspect = Aspect.Fill
            };

            Children.Add(_headerImage, new Point(0, 0));
        }

        public override void Dispose()
        {
            // Setting BindingContext to null next triggers OnBindingContextChanged, which returns
            // early on the null URL.
            _headerImage.Source = null;
            BindingContext = null;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A null context, as set by Dispose, leaves the current image source in place.
            if (_imageURL == null)
            {
                return;
            }

            _headerImage.Source = _imageURL;
        }
    }
}
