using System;
using System.Text.RegularExpressions;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using Xamarin.Forms;

namespace fenravio.Common.ViewCells
{
    /// <summary>
    /// One button of the side menu's social panel, showing its name. "Call" phones the user's
    /// active branch; the app holds no addresses for the other channels, so they only show their
    /// name.
    /// </summary>
    public class SocialCell : ViewCell
    {
        private readonly AbsoluteLayout _mainLayout;
        private readonly CustomizableLabel _nameLabel;
        private TapGestureRecognizer _tapGestureRecognizer;

        /// <summary>
        /// heightRequest is the (already scaled) panel height; the button takes half of it.
        /// </summary>
        public SocialCell(double widthRequest, double heightRequest, string name)
        {
            _mainLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.GetScaledSize(100),
                HeightRequest = heightRequest / 2,
                BackgroundColor = Color.Transparent
            };

            _nameLabel = new CustomizableLabel
            {
                WidthRequest = _mainLayout.WidthRequest,
                HeightRequest = _mainLayout.HeightRequest,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(18),
                TextColor = Color.FromRgb(67, 67, 65),
                FontType = MyDevice.FontTypes.MyriadProRegular,
                Text = name
            };

            _mainLayout.Children.Add(_nameLabel, new Point(0, 0));

            if (name == "Call")
            {
                _tapGestureRecognizer = new TapGestureRecognizer();
                _tapGestureRecognizer.Tapped += CallTapped;
                _mainLayout.GestureRecognizers.Add(_tapGestureRecognizer);
            }

            View = _mainLayout;
        }

        private void CallTapped(object sender, EventArgs e)
        {
            var branch = BranchHelper.GetBranch(UserClassFunctions.GetActiveBranchFromUser());
            if (branch == null || string.IsNullOrEmpty(branch.PhoneNumber))
                return;

            // As in StoreInfoBranchCell, whitespace is removed to form a valid tel: URI.
            Device.OpenUri(new Uri($"tel:{Regex.Replace(branch.PhoneNumber, @"\s+", "")}"));
        }
    }
}
