/*
 * Shows one category's image in a grid cell over a light grey background. InitializeCell builds
 * the layout and cached image, and SetupCell then loads the image named by the category in
 * BindingContext, including when the cell is recycled. SetupCell and Dispose both assume
 * InitializeCell has already created categoryImage.
 */
namespace fenravio.Common.ViewCells
{
    using System;
    using System.Collections.Generic;

    using fenravio.Common.Objects;
    using fenravio.Common.Utilities;
    using fenravio.Models.Remote;

    using FFImageLoading.Forms;

    using Xamarin.Forms;
    using Xamarin.Forms.Internals;
    using Xamarin.Forms.Xaml;
    using XLabs2.Forms.Controls;

    [Preserve(AllMembers = true)]
    public class CategoryCellNew : FastGridCell
    {
        private CachedImage categoryImage;

        public static fenravio.Common.Objects.Category lastSelectedCategory;

        public static Queue<CategoryCellNew> BuiltCells;

        public fenravio.Common.Objects.Category category
        {
            get
            {
                // A null BindingContext gives null; any non-Category binding context makes the
                // cast throw.
                return (fenravio.Common.Objects.Category)BindingContext;
            }
        }

        public AbsoluteLayout mainAbsoluteLayout;

        public CategoryCellNew() { }

        public void Dispose()
        {
            // Clears the image source and drops the view references so the layout and image can be
            // released.
            categoryImage.Source = null;
            mainAbsoluteLayout = null;
            View = null;
        }

        protected override void SetupCell(bool isRecycled)
        {
            // With no bound category, nothing is loaded, so a recycled cell keeps whatever image
            // it showed before.
            if (category != null)
            {
                ImageModel.SetImageSource(categoryImage, category.CategoryImageName, category.CategoryImagePath, category.CategoryImageEnviromentPath);
            }
        }

        protected override void InitializeCell()
        {
            mainAbsoluteLayout = new AbsoluteLayout
            {
                Padding = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromRgb(245, 245, 245)
            };

            // Images stay cached for 30 days, and Aspect.Fill stretches them to their bounds
            // without keeping their proportions.
            categoryImage = new CachedImage
                                {
                                    CacheDuration = TimeSpan.FromDays(30),
                                    LoadingPlaceholder = "loadingImage.png",
                                    Aspect = Aspect.Fill
                                };

            if (Device.RuntimePlatform == Device.Android)
            {
                // SizeProportional makes width and height 1,1 mean the full layout size, offset by
                // the scaled 4 and 5 units.
                mainAbsoluteLayout.Children.Add(categoryImage, new Rectangle(MyDevice.GetScaledSize(4), MyDevice.GetScaledSize(5), 1, 1), AbsoluteLayoutFlags.SizeProportional);
            }
            else
            {
                // Off Android, the image sits at the origin with a fixed scaled size of 310 by
                // 300.
                AbsoluteLayout.SetLayoutBounds(categoryImage, new Rectangle(0, 0, MyDevice.GetScaledSize(310), MyDevice.GetScaledSize(300)));

                mainAbsoluteLayout.Children.Add(categoryImage);
            }

            View = mainAbsoluteLayout;
        }
    }
}
