/*
 * Builds the header of the store information list: a horizontal carousel over the static list of
 * shop pictures, centred welcome text naming the brand, a bold opening-hours title and a list of
 * day rows. The hours list is sized at one scaled row per settings entry, so every row fits inside
 * its height. Each open and close value is reformatted before it is bound. Dispose tears down the
 * image views in the shared static list, then the carousel, then the hours list; each step is
 * skipped once its list or field is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CarouselView.FormsPlugin.Abstractions;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Common.ViewCells;
using Xamarin.Forms;

namespace fenravio.Common
{
    /// <summary>
    /// Header of the store information list: a carousel of shop pictures (StoreInfoImageView), a
    /// description label of the given height and the opening hours from
    /// SettingsModel.ActiveHoursList (TimingCell, in LocalTime's 12-hour format).
    /// </summary>
    public class StoreInfoListHeaderView : StackLayout
    {
        /// <summary>
        /// Every StoreInfoImageView registers itself here when it is created.
        /// </summary>
        public static List<StoreInfoImageView> StoreInfoImageViews;

        /// <summary>
        /// Pictures shown in the carousel.
        /// </summary>
        public static readonly List<string> StoreImageNames = new List<string>
        {
            "StoreInfo_Image1.jpg",
            "StoreInfo_Image2.jpg"
        };

        /// <summary>
        /// True while the carousel is changing its picture.
        /// </summary>
        public bool carouselIsMoving;

        private CarouselViewControl _carouselView;
        private ListView _timingListView;

        public StoreInfoListHeaderView(double descriptionLabelHeightRequest)
        {
            WidthRequest = MyDevice.ScreenWidth;
            BackgroundColor = Color.White;
            Spacing = MyDevice.GetScaledSize(10);

            // Position 0 starts on the first picture. The template makes the carousel build one
            // StoreInfoImageView for each name in StoreImageNames.
            _carouselView = new CarouselViewControl
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(462),
                Position = 0,
                InterPageSpacing = 0,
                Orientation = CarouselViewOrientation.Horizontal,
                ShowIndicators = true,
                ShowArrows = false,
                ItemTemplate = new DataTemplate(typeof(StoreInfoImageView)),
                ItemsSource = StoreImageNames
            };

            // The requested height goes through GetScaledSize like the fixed sizes in this class,
            // so the caller passes an unscaled value.
            var descriptionLabel = new CustomizableLabel
            {
                Text = "Welcome to " + MyDevice.Brand + ". Our branches and their opening hours are listed below.",
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.GetScaledSize(descriptionLabelHeightRequest),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            var openingHoursLabel = new CustomizableLabel
            {
                Text = "OPENING HOURS",
                WidthRequest = MyDevice.ScreenWidth,
                HorizontalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Bold
            };

            // Only RowHeight is truncated to int, while HeightRequest keeps the fraction. With a
            // scaled row of 40.6 and seven entries, the rows get 40 each and the list asks for
            // 284.2. The rows are new ActiveHours copies, so formatting them leaves
            // SettingsModel.ActiveHoursList untouched.
            _timingListView = new ListView
            {
                WidthRequest = MyDevice.ScreenWidth,
                RowHeight = (int)MyDevice.GetScaledSize(40),
                HeightRequest = MyDevice.GetScaledSize(40) * SettingsModel.ActiveHoursList.Count,
                SeparatorVisibility = SeparatorVisibility.None,
                ItemTemplate = new DataTemplate(typeof(TimingCell)),
                ItemsSource = SettingsModel.ActiveHoursList.Select(x => new ActiveHours
                {
                    DayofWeek = x.DayofWeek,
                    Open = FormatTime(x.Open),
                    Close = FormatTime(x.Close)
                }).ToList()
            };

            Children.Add(_carouselView);
            Children.Add(descriptionLabel);
            Children.Add(openingHoursLabel);
            Children.Add(_timingListView);
        }

        /// <summary>
        /// "08:00" as "08:00 AM"; a time that does not parse is shown as it is.
        /// </summary>
        private static string FormatTime(string time)
        {
            // Invariant culture makes parsing independent of the device locale. Anything TryParse
            // rejects, null included, is returned unchanged.
            return TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out var value) ? LocalTime.NonMilitaryTimeFormat(value) : time;
        }

        public void Dispose()
        {
            // The static list is shared by every header instance, so disposing one header disposes
            // and forgets the image views of all of them. The list is skipped while it is still
            // null.
            if (StoreInfoImageViews != null)
            {
                foreach (var storeInfoImageView in StoreInfoImageViews)
                {
                    storeInfoImageView.Dispose();
                }
                StoreInfoImageViews.Clear();
            }

            if (_carouselView != null)
            {
                // The item list is cleared before the carousel is disposed, and the field is
                // nulled afterwards so a second Dispose call skips this block.
                _carouselView.ItemsSource = null;
                _carouselView.Dispose();
                _carouselView = null;
            }

            if (_timingListView != null)
            {
                // Detaches the rows and the cell template from the hours list before the field is
                // dropped.
                _timingListView.ItemsSource = null;
                _timingListView.ItemTemplate = null;
                _timingListView = null;
            }
        }
    }
}
