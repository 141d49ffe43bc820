/*
 * Builds a branch information screen in code: a header, a back arrow under a larger transparent
 * tap area, and a list of branches below a description header view. The list shows each branch
 * from BranchHelper except the active one and deleted ones. Tapping the back area or pressing the
 * hardware back button goes back through the root page, waiting one second while the header's
 * carousel is moving. Disappearing disposes the header view and the queued branch cells, and
 * detaches the list and the tap handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using fenravio.Common.ViewCells;
using FFImageLoading.Forms;
using Xamarin.Forms;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Common;
using fenravio.Models.Local;

namespace fenravio.MainViews {
    public class StoreInfo : IPage {

        private CachedImage _backImage;
        private AbsoluteLayout _mainAbsoluteLayout;
        private StoreInfoListHeaderView _storeInfoListHeaderView;
        private CustomizableListView _mainListView;
        private AbsoluteLayout _backButton;
        private TapGestureRecognizer _backButtonGestureRecognizer;
        /// <summary>
        /// Height handed to the header view for its description label.
        /// </summary>
        private readonly double _descriptionLabelHeightRequest = 250;

        public StoreInfo()
        {
            // Top padding is 20 on iOS and 0 on Android and Windows Phone.
            this.Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);
            _mainAbsoluteLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight,
                BackgroundColor = Color.White
            };
            InitializeLayout();
            this.Content = _mainAbsoluteLayout;
        }

        private void InitializeLayout()
        {
            Header = new Raspberry.Common.Views.Header(MyDevice.CategoryHeaderColor, false, false, false, "",
                                                     "ReceiptPage_Logo.png");
            _backImage = new CachedImage
            {
                WidthRequest = MyDevice.GetScaledSize(19),
                HeightRequest = MyDevice.GetScaledSize(41),
                Aspect = Aspect.AspectFit,
                Source = "BackButton_Grey.png",
                InputTransparent = true
            };
            _backButton = new AbsoluteLayout
            {
                WidthRequest = MyDevice.GetScaledSize(87),
                HeightRequest = MyDevice.GetScaledSize(87),
                BackgroundColor = Color.Transparent
            };
            _backButtonGestureRecognizer = new TapGestureRecognizer();
            _backButtonGestureRecognizer.Tapped += BackButtonGestureRecognizerOnTapped;
            _backButton.GestureRecognizers.Add(_backButtonGestureRecognizer);

            _storeInfoListHeaderView = new StoreInfoListHeaderView(_descriptionLabelHeightRequest);
            // The list is built once here, so branch changes made later appear only when a new
            // page is built.
            var branchList = BranchHelper.CompleteBranchList.Where(x => x.ID != UserClassFunctions.ActiveBranch && !x.IsDeleted).ToList();

            // The list starts at scaled y 85 and is scaled 135 shorter than the screen.
            _mainListView = new CustomizableListView
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = _mainAbsoluteLayout.HeightRequest - MyDevice.GetScaledSize(135),
                Header = _storeInfoListHeaderView,
                ItemTemplate = new DataTemplate(typeof(StoreInfoBranchCell)),
                RowHeight = (int) MyDevice.GetScaledSize(210),
                ItemsSource = branchList,
                HasUnevenRows = true,
                BackgroundColor = Color.White,
                RowSpacing = 25
            };

            _mainAbsoluteLayout.Children.Add(Header, new Point(0, 0));
            // The arrow is centred vertically in the back area, at half of scaled 87 minus scaled
            // 41 from the top.
            _mainAbsoluteLayout.Children.Add(_backImage,
                                           new Point(MyDevice.GetScaledSize(20),
                                                     (_backButton.HeightRequest - _backImage.HeightRequest)/2));
            // The tap area is added after the arrow, so it lies on top of it and receives the
            // taps.
            _mainAbsoluteLayout.Children.Add(_backButton, new Point(0, 0));
            _mainAbsoluteLayout.Children.Add(_mainListView, new Point(0, MyDevice.GetScaledSize(85)));
        }

        private void Dispose()
        {
            _storeInfoListHeaderView.Dispose();
            // StoreInfoBranchCell keeps a static queue of the cells it has created; each is
            // disposed and the queue cleared.
            foreach (var storeInfoBranchCell in StoreInfoBranchCell.StoreInfoCellQueue)
            {
                storeInfoBranchCell.Dispose();
            }
            StoreInfoBranchCell.StoreInfoCellQueue.Clear();

            _backButtonGestureRecognizer.Tapped -= BackButtonGestureRecognizerOnTapped;
            _backButton.GestureRecognizers.Remove(_backButtonGestureRecognizer);
            _backButtonGestureRecognizer = null;
            _backImage.Source = null;

            _mainListView.Header = null;
            _mainListView.ItemTemplate = null;
            _mainListView.ItemsSource = null;
            _mainListView.BindingContext = null;
        }

        private async void BackButtonGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
        {
            if(_storeInfoListHeaderView.carouselIsMoving)
                await Task.Delay(1000);

            MyDevice.rootPage.GoBack(false);
        }

        protected override bool OnBackButtonPressed()
        {
            // The hardware back button takes the same path, and returning true stops the system
            // from popping the page itself.
            BackButtonGestureRecognizerOnTapped(null, null);
            return true;
        }

        protected override void OnDisappearing()
        {
            Dispose();
            base.OnDisappearing();
        }
    }
}
