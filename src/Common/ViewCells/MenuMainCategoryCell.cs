/*
 * Shows one main category name as a tappable menu row and, on tap, opens that category on the root
 * page. The tap handler branches on CategoryID: the tobacco category asks for confirmation first,
 * fruits and meat show a notice, and all others open directly. A per-cell semaphore makes taps on
 * the same row run one after another, so a second tap waits for the first load to finish instead
 * of starting a parallel one.
 */
using System.Threading;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Models.Remote;
using Xamarin.Forms;

namespace fenravio.Common.ViewCells
{
    public class MenuMainCategoryCell : ViewCell
    {
        private Category _category => (Category)BindingContext;

        private CustomizableLabel _mainCategoryNameLabel;

        private AbsoluteLayout _mainAbsoluteLayout;

        private TapGestureRecognizer _cellGestureRecognizer;

        /// <summary>
        /// With a count of 1, only one tap handler of this cell gets past WaitAsync at a time;
        /// later taps queue rather than being dropped.
        /// </summary>
        private readonly SemaphoreSlim _cellClickSemaphoreSlim = new SemaphoreSlim(1);

        public MenuMainCategoryCell()
        {
            _mainAbsoluteLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.GetScaledSize(517),
                HeightRequest = MyDevice.GetScaledSize(60),
                BackgroundColor = Color.White
            };

            _mainCategoryNameLabel = new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(386),
                HeightRequest = _mainAbsoluteLayout.HeightRequest,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromHex("262628"),
                FontSize = MyDevice.GetScaledFontSize(28),
                FontType = MyDevice.FontTypes.MyriadProRegular,
                Margin = new Thickness(MyDevice.GetScaledSize(20), 0, 0, 0)
            };

            // The label is placed 60 scaled units in and adds its own 20-unit left margin.
            _mainAbsoluteLayout.Children.Add(_mainCategoryNameLabel,
                new Point(MyDevice.GetScaledSize(60), 0));

            _cellGestureRecognizer = new TapGestureRecognizer();
            _cellGestureRecognizer.Tapped += CellGestureRecognizerOnTapped;
            _mainAbsoluteLayout.GestureRecognizers.Add(_cellGestureRecognizer);

            View = _mainAbsoluteLayout;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A cleared BindingContext (a recycled or removed row) empties the label.
            _mainCategoryNameLabel.Text = _category?.Name;
        }

        private async void CellGestureRecognizerOnTapped(object sender, System.EventArgs eventArgs)
        {
            // _category is read only after the wait, so a queued tap uses whatever context the
            // cell holds when its turn comes.
            await _cellClickSemaphoreSlim.WaitAsync();

            try
            {
                // Only confirming the alert loads the category; cancelling returns without showing
                // loading.
                if (_category.CategoryID == ReleaseConfig.TOBACCO_ID)
                {
                    var tobaccoCategoryAlert = AlertModel.GetAlert(AlertType.TobaccoCategory_Enter);
                    if (await Application.Current.MainPage.DisplayAlert(tobaccoCategoryAlert.Title, tobaccoCategoryAlert.Message, tobaccoCategoryAlert.OkText, tobaccoCategoryAlert.CancelText))
                    {
                        MyDevice.rootPage.ShowLoading();

                        // Awaiting the delay returns control to the UI loop after ShowLoading,
                        // before the menu is reset and the category load begins.
                        await System.Threading.Tasks.Task.Delay(50);
                        MyDevice.currentPage.mMenuLayout.ResetPosition();
                        await MyDevice.rootPage.LoadCategory(_category);
                    }
                }
                else if (_category.CategoryID == ReleaseConfig.FRUITS_ID || _category.CategoryID == ReleaseConfig.MEAT_ID)
                {
                    var alert = AlertModel.GetAlert(AlertType.Category_QuantityCanDiffer_Enter);
                    // Only an acknowledgement button is shown, so the load always follows once the
                    // alert closes.
                    await Application.Current.MainPage.DisplayAlert(alert.Title, alert.Message, alert.OkText);

                    MyDevice.rootPage.ShowLoading();

                    await System.Threading.Tasks.Task.Delay(50);
                    MyDevice.currentPage.mMenuLayout.ResetPosition();
                    await MyDevice.rootPage.LoadCategory(_category);
                }
                else
                {
                    MyDevice.rootPage.ShowLoading();

                    await System.Threading.Tasks.Task.Delay(50);
                    MyDevice.currentPage.mMenuLayout.ResetPosition();
                    await MyDevice.rootPage.LoadCategory(_category);
                }
            }
            finally
            {
                // The release sits in finally so that a throwing alert or LoadCategory does not
                // leave later taps waiting forever.
                _cellClickSemaphoreSlim.Release();
            }
        }
    }
}
