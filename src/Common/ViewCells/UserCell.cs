using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using Xamarin.Forms;

namespace fenravio.Common.ViewCells
{
    /// <summary>
    /// The user panel of the side menu: a greeting above the user's name. The menu writes the
    /// name into the static label each time it opens.
    /// </summary>
    public class UserCell : ViewCell
    {
        /// <summary>
        /// The name label of the most recently built cell.
        /// </summary>
        public static CustomizableLabel _nameLabel;

        private readonly AbsoluteLayout _mainLayout;
        private readonly CustomizableLabel _welcomeLabel;

        /// <summary>
        /// widthRequest is the menu width; heightRequest is the (already scaled) panel height. The
        /// cell leaves room for the logo on the right of the panel.
        /// </summary>
        public UserCell(double widthRequest, double heightRequest)
        {
            _mainLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.GetScaledSize(widthRequest - 180),
                HeightRequest = heightRequest - MyDevice.GetScaledSize(30),
                BackgroundColor = Color.Transparent
            };

            _welcomeLabel = new CustomizableLabel
            {
                WidthRequest = _mainLayout.WidthRequest,
                HeightRequest = MyDevice.GetScaledSize(35),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(22),
                TextColor = Color.FromRgb(152, 152, 152),
                FontType = MyDevice.FontTypes.MyriadProRegular,
                Text = "Welcome"
            };

            _nameLabel = new CustomizableLabel
            {
                WidthRequest = _mainLayout.WidthRequest,
                HeightRequest = MyDevice.GetScaledSize(40),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(28),
                TextColor = Color.FromRgb(67, 67, 65),
                FontType = MyDevice.FontTypes.MyriadProBold,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "User Name"
            };

            _mainLayout.Children.Add(_welcomeLabel, new Point(0, 0));
            _mainLayout.Children.Add(_nameLabel, new Point(0, _welcomeLabel.HeightRequest));

            View = _mainLayout;
        }
    }
}
