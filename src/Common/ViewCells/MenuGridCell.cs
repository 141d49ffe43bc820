using System;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using Xamarin.Forms;

namespace fenravio.Common.ViewCells
{
    /// <summary>
    /// A square of the side menu grid: the icon above the name. Like MenuCell, a tap is reported
    /// as the bound item's button type.
    /// </summary>
    public class MenuGridCell : ViewCell
    {
        public event Action<MenuCellItem.MenuButtonTypes> MenuCellTapped;

        private MenuCellItem _menuItem => (MenuCellItem)BindingContext;

        private readonly AbsoluteLayout _mainLayout;
        public readonly CustomizableLabel NameLabel;
        private readonly Image _menuIcon;

        private TapGestureRecognizer _cellTapGestureRecognizer = new TapGestureRecognizer();

        /// <summary>
        /// widthRequest is the menu width; the grid has two columns, so the cell takes half of it.
        /// </summary>
        public MenuGridCell(double widthRequest, double heightRequest)
        {
            _mainLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.GetScaledSize(widthRequest / 2),
                HeightRequest = MyDevice.GetScaledSize(heightRequest),
                BackgroundColor = Color.White
            };

            NameLabel = new CustomizableLabel
            {
                WidthRequest = _mainLayout.WidthRequest,
                HeightRequest = MyDevice.GetScaledSize(40),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(24),
                TextColor = Color.FromRgb(67, 67, 65),
                FontType = MyDevice.FontTypes.MyriadProBold
            };

            _menuIcon = new Image()
            {
                WidthRequest = MyDevice.GetScaledSize(60),
                HeightRequest = MyDevice.GetScaledSize(60)
            };

            // The icon is centred a little above the middle and the name sits under it.
            var iconY = (_mainLayout.HeightRequest - _menuIcon.HeightRequest - NameLabel.HeightRequest) / 2;
            _mainLayout.Children.Add(_menuIcon, new Point((_mainLayout.WidthRequest - _menuIcon.WidthRequest) / 2, iconY));
            _mainLayout.Children.Add(NameLabel, new Point(0, iconY + _menuIcon.HeightRequest));

            _cellTapGestureRecognizer.Tapped += CellTapGestureRecognizerOnTapped;
            _mainLayout.GestureRecognizers.Add(_cellTapGestureRecognizer);

            View = _mainLayout;
        }

        private void CellTapGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
        {
            MenuCellTapped?.Invoke(_menuItem.MenuButtonType);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (_menuItem == null)
            {
                return;
            }

            NameLabel.Text = _menuItem.Name;
            // Same icon naming as MenuCell: "MenuPage_<value>.png".
            _menuIcon.Source = string.Format("MenuPage_{0}.png", _menuItem.MenuButtonType);
        }
    }
}
