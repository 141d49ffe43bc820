using System;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using Xamarin.Forms;

namespace fenravio.Common.Headers
{
    /// <summary>
    /// The search bar under a page header: a rounded entry on a coloured strip. Completing the
    /// entry raises SearchCompleted with the entry, whose Text is the query.
    /// </summary>
    public class Search : AbsoluteLayout
    {
        public event Action<CustomizableEntry> SearchCompleted;

        private CustomizableEntry _searchEntry;
        private Border _searchBorder;

        /// <summary>
        /// hasBorder draws a grey stroke round the entry; textColor defaults to grey.
        /// </summary>
        public Search(Color backgroundColor, bool hasBorder, int heightRequest, Color textColor = default(Color))
        {
            WidthRequest = MyDevice.ScreenWidth;
            HeightRequest = MyDevice.GetScaledSize(heightRequest);
            BackgroundColor = backgroundColor;

            if (Equals(textColor, default(Color)))
                textColor = Color.Gray;

            _searchEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(560),
                HeightRequest = MyDevice.GetScaledSize(heightRequest - 20),
                Placeholder = "Search",
                PlaceholderColor = Color.FromRgb(178, 178, 178),
                TextColor = textColor,
                FontSize = MyDevice.FontSizeSmall,
                BackgroundColor = Color.Transparent,
                ReturnType = ReturnType.Search,
                ShouldCenterVertically = true,
                LeftPadding = MyDevice.GetScaledSize(20)
            };
            _searchEntry.Completed += OnSearchEntryCompleted;

            // The rounded white box is 10 scaled units inside the strip on every side.
            _searchBorder = new Border
            {
                WidthRequest = MyDevice.ScreenWidth - MyDevice.GetScaledSize(40),
                HeightRequest = MyDevice.GetScaledSize(heightRequest - 20),
                BackgroundColor = Color.White,
                CornerRadius = MyDevice.GetScaledSize(10),
                Stroke = hasBorder ? Color.FromRgb(172, 165, 165) : Color.Transparent,
                StrokeThickness = hasBorder ? 1 : 0,
                IsClippedToBorder = true,
                Content = _searchEntry
            };

            Children.Add(_searchBorder, new Point(MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(10)));
        }

        private void OnSearchEntryCompleted(object sender, EventArgs e)
        {
            SearchCompleted?.Invoke(_searchEntry);
        }

        public void Dispose()
        {
            _searchEntry.Completed -= OnSearchEntryCompleted;
        }
    }
}
