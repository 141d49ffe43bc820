/*
 * Draws one promotion tile for an XLabs FastGridCell grid: a bordered, clipped white card holding
 * a cached image with a dark gradient over it, a header, a description and a price label.
 * InitializeCell builds the view tree once and registers the cell in the static
 * PromotionPageCellQueue. SetupCell then fills the image and texts from the bound Promotion each
 * time the cell is set up, fresh or recycled. Dispose drops the image source, children, binding
 * and view.
 */
using System.Collections.Generic;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using FFImageLoading.Forms;
using Xamarin.Forms;
using XLabs2.Forms.Controls;
using Xamarin.Forms.Internals;
using System;

namespace fenravio.Common.ViewCells
{
    /// <summary>
    /// Tells the Xamarin linker to keep every member of this type.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class PromotionCell : FastGridCell
    {
        private BorderAbsoluteLayout _mainAbsoluteLayoutWithBorder;
        private CachedImage _promotionImage;
        private GradientView _promotionForegroundImage;
        private CustomizableLabel _headerLabel;
        private CustomizableLabel _descriptionLabel;
        private CustomizableLabel _priceLabel;

        /// <summary>
        /// This must be assigned before the first cell initializes, because InitializeCell calls
        /// Contains on it and would throw on null.
        /// </summary>
        public static Queue<PromotionCell> PromotionPageCellQueue;

        public Promotion _promotion => (Promotion)BindingContext;

        protected override void InitializeCell()
        {
            // The Contains check keeps a cell that initializes twice from being queued twice;
            // Contains scans the whole queue.
            if (!PromotionPageCellQueue.Contains(this))
            {
                PromotionPageCellQueue.Enqueue(this);
            }

            // The card is 4 scaled units narrower and 1 shorter than CellSize, leaving a small gap
            // between neighbouring tiles.
            _mainAbsoluteLayoutWithBorder = new BorderAbsoluteLayout
            {
                WidthRequest = CellSize.Width - MyDevice.GetScaledSize(4),
                HeightRequest = CellSize.Height - MyDevice.GetScaledSize(1),
                StrokeThickness = 0.5,
                CornerRadius = MyDevice.GetScaledSize(10),
                Stroke = Color.FromRgb(215, 215, 215),
                IsClippedToBorder = true,
                BackgroundColor = Color.White
            };

            _promotionImage = new CachedImage
            {
                WidthRequest = MyDevice.GetScaledSize(610),
                HeightRequest = MyDevice.GetScaledSize(267),
                CacheDuration = TimeSpan.FromDays(30),
                Aspect = Aspect.AspectFill
            };

            // The overlay matches the image's size and fades from fully transparent black at the
            // top to black with alpha 125 at the bottom.
            _promotionForegroundImage = new GradientView
            {
                WidthRequest = _promotionImage.WidthRequest,
                HeightRequest = _promotionImage.HeightRequest,
                Direction = GradientDirection.TopToBottom,
                GradientColors = new[]
                {
                    Color.FromRgba(0, 0, 0, 0),
                    Color.FromRgba(0, 0, 0, 125 )
                }
            };

            _headerLabel = new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(456),
                HeightRequest = MyDevice.GetScaledSize(30),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromRgb(81, 82, 83),
                FontSize = MyDevice.GetScaledFontSize(25.58),
                FontType = MyDevice.FontTypes.MyriadProBold
            };

            _descriptionLabel = new CustomizableLabel
            {
                WidthRequest = _mainAbsoluteLayoutWithBorder.WidthRequest - MyDevice.GetScaledSize(8),
                HeightRequest = MyDevice.GetScaledSize(46),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Start,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromRgb(157, 156, 156),
                FontSize = MyDevice.GetScaledFontSize(20.46),
                FontType = MyDevice.FontTypes.MyriadProRegular,
            };

            _priceLabel = new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(151),
                HeightRequest = MyDevice.GetScaledSize(38),
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.Black,
                FontSize = MyDevice.GetScaledFontSize(25),
                FontType = MyDevice.FontTypes.MyriadProRegular
            };

            // Children are added in drawing order: the image first, the gradient over it, then the
            // labels on top. The image and the gradient start at y = -1 scaled, one unit above the
            // card's top.
            AbsoluteLayout.SetLayoutBounds(_promotionImage,
                new Rectangle(MyDevice.GetScaledSize(0), MyDevice.GetScaledSize(-1), _promotionImage.WidthRequest,
                    _promotionImage.HeightRequest));
            _mainAbsoluteLayoutWithBorder.Children.Add(_promotionImage);

            AbsoluteLayout.SetLayoutBounds(_promotionForegroundImage,
                new Rectangle(MyDevice.GetScaledSize(0), MyDevice.GetScaledSize(-1),
                    _promotionForegroundImage.WidthRequest,
                    _promotionForegroundImage.HeightRequest));
            _mainAbsoluteLayoutWithBorder.Children.Add(_promotionForegroundImage);

            AbsoluteLayout.SetLayoutBounds(_headerLabel,
                new Rectangle(MyDevice.GetScaledSize(11), MyDevice.GetScaledSize(285), _headerLabel.WidthRequest,
                    _headerLabel.HeightRequest));
            _mainAbsoluteLayoutWithBorder.Children.Add(_headerLabel);

            // The description is anchored to the bottom with y = card height - 46 - 10 scaled, so
            // it ends 10 units above the bottom edge.
            AbsoluteLayout.SetLayoutBounds(_descriptionLabel,
                new Rectangle(MyDevice.GetScaledSize(8),
                  _mainAbsoluteLayoutWithBorder.HeightRequest - _descriptionLabel.HeightRequest- MyDevice.GetScaledSize(10),
                    _descriptionLabel.WidthRequest, _descriptionLabel.HeightRequest));
            _mainAbsoluteLayoutWithBorder.Children.Add(_descriptionLabel);

            // The price label is right-aligned with x = card width - 151 - 11 scaled, so it ends
            // 11 units from the right edge, 335 scaled units down.
            AbsoluteLayout.SetLayoutBounds(_priceLabel,
                new Rectangle(_mainAbsoluteLayoutWithBorder.WidthRequest - _priceLabel.WidthRequest - MyDevice.GetScaledSize(11), MyDevice.GetScaledSize(335),
                    _priceLabel.WidthRequest,
                    _priceLabel.HeightRequest));
            _mainAbsoluteLayoutWithBorder.Children.Add(_priceLabel);

            View = _mainAbsoluteLayoutWithBorder;
        }

        protected override void SetupCell(bool isRecycled)
        {
            // With no Promotion bound, the cell keeps whatever it showed before.
            if (_promotion == null)
            {
                return;
            }

            // Both locations are built from ImageId: for ImageId 42 the path is mRootFolderPath +
            // "/SavedImages/42.jpg" and the name is BrandFolderName + ".SavedImages.42.jpg".
            // SetImageSource receives them along with the bare file name 42.jpg.
            var imageName = MyDevice.BrandFolderName + ".SavedImages." + _promotion.ImageId + ".jpg";
            var imagePath = ImageModel.mRootFolderPath + "/SavedImages/" + _promotion.ImageId + ".jpg";
            ImageModel.SetImageSource(_promotionImage, _promotion.ImageId + ".jpg", imagePath, imageName);

            // isRecycled is not consulted; every setup overwrites the header and description, so a
            // recycled cell shows the new promotion.
            _headerLabel.Text = _promotion.Title;
            _descriptionLabel.Text = _promotion.Description;
        }

        public void Dispose()
        {
            // The image source is cleared before the card's children are removed; the binding and
            // view are reset last.
            _promotionImage.Source = null;
            _mainAbsoluteLayoutWithBorder.Children.Clear();
            _mainAbsoluteLayoutWithBorder = null;
            BindingContext = null;
            View = null;
        }
    }
}
