/*
 * Builds one fixed-size menu row that shows a right-aligned name label and an icon on a white
 * AbsoluteLayout, filled from a MenuCellItem binding context. A tap on the row raises
 * MenuCellTapped with the item's MenuButtonType, so listeners learn which menu button was chosen
 * without reading the item. Dispose later unhooks the tap and clears the cell.
 */
using System;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using Xamarin.Forms;

namespace fenravio.Common.ViewCells
{
    public class MenuCell : ViewCell
    {
        public event Action<MenuCellItem.MenuButtonTypes> MenuCellTapped;

        /// <summary>
        /// The cast runs on every read, so a BindingContext of another type throws here.
        /// </summary>
        private MenuCellItem _menuItem => (MenuCellItem)BindingContext;

        private readonly AbsoluteLayout _mainLayout;
        public readonly CustomizableLabel NameLabel;
        private readonly Image _menuIcon;

        private TapGestureRecognizer _cellTapGestureRecognizer = new TapGestureRecognizer();

        public MenuCell(double widthRequest, double heightRequest)
        {
            _mainLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.GetScaledSize(widthRequest),
                HeightRequest = MyDevice.GetScaledSize(heightRequest),
                BackgroundColor = Color.White
            };

            NameLabel = new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(432),
                HeightRequest = _mainLayout.HeightRequest,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                FontSize = MyDevice.GetScaledFontSize(28),
                TextColor = Color.FromRgb(67, 67, 65),
                FontType = MyDevice.FontTypes.MyriadProBold
            };

            _menuIcon = new Image()
            {
                WidthRequest = MyDevice.GetScaledSize(40),
                HeightRequest = MyDevice.GetScaledSize(40)
            };

            // The label's left edge is the row width minus its own 432-scaled width, so it hugs
            // the right edge; the icon sits at 20,5 scaled on the left.
            _mainLayout.Children.Add(NameLabel, new Point(_mainLayout.WidthRequest - NameLabel.WidthRequest, 0));
            _mainLayout.Children.Add(_menuIcon, new Point(MyDevice.GetScaledSize(20), MyDevice.GetScaledSize(5)));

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
            // The icon name comes from the button type's ToString, so a value named Home loads
            // MenuPage_Home.png.
            _menuIcon.Source = string.Format("MenuPage_{0}.png", _menuItem.MenuButtonType);
        }

        public void Dispose()
        {
            // The teardown is handed to rootPage.DoAfterTime with 1 instead of running now. It
            // unsubscribes and removes the recognizer before nulling it, then drops the binding
            // and the view.
            MyDevice.rootPage.DoAfterTime(1, () =>
            {
                _cellTapGestureRecognizer.Tapped -= CellTapGestureRecognizerOnTapped;
                _mainLayout.GestureRecognizers.Remove(_cellTapGestureRecognizer);
                _cellTapGestureRecognizer = null;
                _menuIcon.Source = null;
                BindingContext = null;
                View = null;
            });
        }
    }
}
