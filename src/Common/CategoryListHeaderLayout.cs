/*
 * Builds a fixed-size white header with a cached category image across the top and a grey "Browse
 * by Sub Category" caption below it, both placed absolutely using screen-scaled sizes from
 * MyDevice.
 */
using System;
using Xamarin.Forms;
using FFImageLoading.Forms;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;

namespace fenravio.Common
{
    public class CategoryListHeaderLayout : AbsoluteLayout
    {
        private CachedImage categoryImage;
        private CustomizableLabel label;
        public CategoryListHeaderLayout()
        {
            WidthRequest = MyDevice.ScreenWidth;
            // Scaled 345 matches the label's bottom edge: the label starts at 305 and is 40 tall,
            // below the 280-tall image with a 25-unit gap.
            HeightRequest = MyDevice.GetScaledSize(345);

            BackgroundColor = Color.White;

            categoryImage = new CachedImage()
            {
                WidthRequest = MyDevice.GetScaledSize(640),
                HeightRequest = MyDevice.GetScaledSize(280),
                CacheDuration = TimeSpan.FromDays(30)
            };

            label = new CustomizableLabel
            {
                Text = "Browse by Sub Category",

                TextColor = Color.FromRgb(104, 113, 113),
                FontSize = MyDevice.GetScaledSize(28),
                VerticalTextAlignment = TextAlignment.Start,
                HeightRequest = MyDevice.GetScaledSize(40),
                WidthRequest = MyDevice.ScreenWidth,
                FontType = MyDevice.FontTypes.MyriadProRegular,
                BackgroundColor = Color.Transparent
            };

            // The layout bounds give the image the full screen width, so they take over from the
            // scaled 640 width request set above.
            AbsoluteLayout.SetLayoutBounds(categoryImage, new Rectangle(0, 0, MyDevice.ScreenWidth, MyDevice.GetScaledSize(280)));
            Children.Add(categoryImage);

            AbsoluteLayout.SetLayoutBounds(label, new Rectangle(MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(305), MyDevice.ScreenWidth, MyDevice.GetScaledSize(40)));
            Children.Add(label);

        }

        /// <summary>
        /// Clears the image source and drops the label reference, but removes neither child from
        /// Children, so the label view stays in the layout.
        /// </summary>
        public void Dispose()
        {
            categoryImage.Source = null;
            label = null;
        }
    }
}
