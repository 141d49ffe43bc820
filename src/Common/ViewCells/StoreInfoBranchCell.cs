/*
 * Renders one store branch as a white row with its name, opening hours, phone number and mail
 * address, above two bordered buttons, Call and Find. InitializeCell builds the whole layout once
 * and registers the cell in a static queue. SetupCell copies the four texts from the Branch bound
 * as BindingContext. Call dials the branch's phone number through a tel: URI, and Find opens an
 * external maps app at the branch's coordinates. Dispose detaches both tap handlers, clears the
 * icons and unbinds the cell.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using fenravio.Common.Utilities;
using fenravio.Common.CustomRenderers;
using System.Text.RegularExpressions;
using Plugin.ExternalMaps;
using Plugin.ExternalMaps.Abstractions;
using TwinTechs.Controls;

namespace fenravio.Common.ViewCells
{
    [Xamarin.Forms.Internals.Preserve(AllMembers = true)]
    public class StoreInfoBranchCell : FastCell
    {
        private BorderAbsoluteLayout _callBorderLayout;
        private BorderAbsoluteLayout _findBorderLayout;

        private CustomizableLabel _nameLabel;
        private CustomizableLabel _openHoursLabel;
        private CustomizableLabel _phoneNumberLabel;
        private CustomizableLabel _mailAddressLabel;

        private Image _callImage;
        private Image _findImage;

        private TapGestureRecognizer _callTapGestureRecognizer;
        private TapGestureRecognizer _findTapGestureRecognizer;

        /// <summary>
        /// Collects each cell once as it initializes. It is static and must exist before the first
        /// cell is built, because InitializeCell calls Contains on it.
        /// </summary>
        public static Queue<StoreInfoBranchCell> StoreInfoCellQueue;

        /// <summary>
        /// Recomputed from BindingContext on every access, so the tap handlers always act on the
        /// branch bound at tap time.
        /// </summary>
        private Branch Branch => (Branch)BindingContext;

        protected override void InitializeCell()
        {
            if (!StoreInfoCellQueue.Contains(this))
                StoreInfoCellQueue.Enqueue(this);

            // The padding is 32 on each side and the children are placed from its inner left edge,
            // so the Find button's X is measured against the width inside the padding.
            var mainView = new MR.Gestures.AbsoluteLayout
            {
                WidthRequest = MyDevice.GetScaledSize(575),
                HeightRequest = MyDevice.GetScaledSize(210),
                BackgroundColor = Color.White,
                Padding = new Thickness(MyDevice.GetScaledSize(32), 0, MyDevice.GetScaledSize(32), 0)
            };

            _nameLabel = new CustomizableLabel
            {
                WidthRequest = mainView.WidthRequest,
                HeightRequest = MyDevice.GetScaledSize(26),
                TextColor = Color.FromHex("707272"),
                BackgroundColor = Color.Transparent,
                FontSize = MyDevice.GetScaledFontSize(24),
                FontType = MyDevice.FontTypes.MyriadProSemibold,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };

            _openHoursLabel = new CustomizableLabel()
            {
                WidthRequest = mainView.WidthRequest,
                HeightRequest = MyDevice.GetScaledSize(24),
                TextColor = Color.FromHex("9ea1a0"),
                BackgroundColor = Color.Transparent,
                FontSize = MyDevice.GetScaledFontSize(20),
                FontType = MyDevice.FontTypes.MyriadProRegular,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };

            _phoneNumberLabel = new CustomizableLabel
            {
                WidthRequest = mainView.WidthRequest,
                HeightRequest = MyDevice.GetScaledSize(24),
                TextColor = Color.FromHex("9ea1a0"),
                BackgroundColor = Color.Transparent,
                FontSize = MyDevice.GetScaledFontSize(20),
                FontType = MyDevice.FontTypes.MyriadProRegular,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };

            _mailAddressLabel = new CustomizableLabel
            {
                WidthRequest = mainView.WidthRequest,
                HeightRequest = MyDevice.GetScaledSize(24),
                TextColor = Color.FromHex("9ea1a0"),
                BackgroundColor = Color.Transparent,
                FontSize = MyDevice.GetScaledFontSize(20),
                FontType = MyDevice.FontTypes.MyriadProRegular,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start
            };

            _callBorderLayout = new BorderAbsoluteLayout()
            {
                WidthRequest = MyDevice.GetScaledSize(282),
                HeightRequest = MyDevice.GetScaledSize(57),
                IsClippedToBorder = true,
                StrokeThickness = 1,
                Stroke = MyDevice.StoreInfoCallButtonBorderColor,
                BackgroundColor = Color.Transparent,
                CornerRadius = 5
            };

            // The caption spans the button width minus 25 and starts at X 25, so its centered text
            // is centered within the part to the right of the first 25 units. The phone icon at X
            // 80 lies inside that caption area.
            var callCellLabel = new CustomizableLabel()
            {
                WidthRequest = _callBorderLayout.WidthRequest - MyDevice.GetScaledSize(25),
                HeightRequest = _callBorderLayout.HeightRequest,
                Text = "Call",
                TextColor = Color.FromHex("9ea1a0"),
                BackgroundColor = Color.Transparent,
                FontSize = MyDevice.GetScaledFontSize(25.23f),
                FontType = MyDevice.FontTypes.MyriadProRegular,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };

            _callImage = new Image()
            {
                WidthRequest = MyDevice.GetScaledSize(30),
                HeightRequest = MyDevice.GetScaledSize(32),
                Source = "StoreInfo_Phone.png"
            };

            _callBorderLayout.Children.Add(callCellLabel, new Point(MyDevice.GetScaledSize(25), 0));
            // The icon is centered vertically: (57 - 32) / 2 = 12.5.
            _callBorderLayout.Children.Add(_callImage, new Point(MyDevice.GetScaledSize(80), (_callBorderLayout.HeightRequest - _callImage.HeightRequest) / 2));

            _callTapGestureRecognizer = new TapGestureRecognizer();
            _callTapGestureRecognizer.Tapped += CallTapGestureRecognizerOnTapped;
            // Each button carries its own recognizer, so a tap fires only that button's handler;
            // the rest of the cell has no tap handling.
            _callBorderLayout.GestureRecognizers.Add(_callTapGestureRecognizer);

            // Same size as the Call button, but drawn with a 2-unit stroke and its own border
            // color.
            _findBorderLayout = new BorderAbsoluteLayout()
            {
                WidthRequest = MyDevice.GetScaledSize(282),
                HeightRequest = MyDevice.GetScaledSize(57),
                IsClippedToBorder = true,
                StrokeThickness = 2,
                Stroke = MyDevice.StoreInfoFindButtonBorderColor,
                BackgroundColor = Color.Transparent,
                CornerRadius = 5
            };

            var findCellLabel = new CustomizableLabel
            {
                WidthRequest = _findBorderLayout.WidthRequest - MyDevice.GetScaledSize(25),
                HeightRequest = _findBorderLayout.HeightRequest,
                Text = "Find",
                TextColor = Color.FromHex("9ea1a0"),
                BackgroundColor = Color.Transparent,
                FontSize = MyDevice.GetScaledFontSize(25.23f),
                FontType = MyDevice.FontTypes.MyriadProRegular,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };

            _findImage = new Image()
            {
                WidthRequest = MyDevice.GetScaledSize(34),
                HeightRequest = MyDevice.GetScaledSize(39),
                Source = "StoreInfo_MapMarker.png"
            };

            _findBorderLayout.Children.Add(findCellLabel, new Point(MyDevice.GetScaledSize(25), 0));
            // The extra 6 lifts the marker above true center: (57 - 39 - 6) / 2 = 6 instead of 9.
            _findBorderLayout.Children.Add(_findImage, new Point(MyDevice.GetScaledSize(80), (_findBorderLayout.HeightRequest - _findImage.HeightRequest - MyDevice.GetScaledSize(6)) / 2));

            _findTapGestureRecognizer = new TapGestureRecognizer();
            _findTapGestureRecognizer.Tapped += FindTapGestureRecognizerOnTapped;
            _findBorderLayout.GestureRecognizers.Add(_findTapGestureRecognizer);

            // The name sits at Y 5. The 24-tall text rows below it are spaced 25 apart, at Y 52,
            // 77 and 102.
            mainView.Children.Add(_nameLabel, new Point(0, MyDevice.GetScaledSize(5)));
            mainView.Children.Add(_openHoursLabel, new Point(0, MyDevice.GetScaledSize(52)));
            mainView.Children.Add(_phoneNumberLabel, new Point(0, MyDevice.GetScaledSize(77)));
            mainView.Children.Add(_mailAddressLabel, new Point(0, MyDevice.GetScaledSize(102)));
            // Both buttons share Y 139 and end at 139 + 57 = 196, inside the 210-tall cell.
            mainView.Children.Add(_callBorderLayout, new Point(0, MyDevice.GetScaledSize(139)));
            // The Find button is right-aligned inside the padding. With a 575-wide cell, 32 padding
            // each side and a 282-wide button it starts at 229 scaled units past the left padding.
            mainView.Children.Add(_findBorderLayout, new Point(mainView.WidthRequest - mainView.Padding.HorizontalThickness - _findBorderLayout.WidthRequest, MyDevice.GetScaledSize(139)));

            View = mainView;
        }

        /// <summary>
        /// Only the four texts change here. Captions, icons and handlers stay as built, and the
        /// handlers read Branch when tapped, so a recycled cell acts for its current branch.
        /// </summary>
        protected override void SetupCell(bool isRecycled)
        {
            if (Branch == null)
                return;

            _nameLabel.Text = Branch.Name;
            _openHoursLabel.Text = Branch.OpenHours;
            _phoneNumberLabel.Text = Branch.PhoneNumber;
            _mailAddressLabel.Text = Branch.MailAddress;
        }

        private async void FindTapGestureRecognizerOnTapped(object sender, EventArgs e)
        {
            // MyDevice.Brand is passed as the place name shown by the maps app, with the branch's
            // lat and lng as the destination.
            await CrossExternalMaps.Current.NavigateTo(MyDevice.Brand, Branch.Location.lat, Branch.Location.lng, NavigationType.Default);
        }

        private void CallTapGestureRecognizerOnTapped(object sender, EventArgs e)
        {
            // Every whitespace run is removed before the tel: URI is built, so "04 123 4567"
            // becomes "tel:041234567". Other characters, such as + or dashes, pass through
            // unchanged.
            Device.OpenUri(new Uri($"tel:{Regex.Replace(Branch.PhoneNumber, @"\s+", "")}"));
        }

        /// <summary>
        /// Handlers are detached and recognizers removed before their fields are nulled. Clearing
        /// BindingContext makes Branch null, which SetupCell's guard treats as nothing to show.
        /// </summary>
        public void Dispose()
        {
            _callTapGestureRecognizer.Tapped -= CallTapGestureRecognizerOnTapped;
            _callBorderLayout.GestureRecognizers.Remove(_callTapGestureRecognizer);
            _callTapGestureRecognizer = null;

            _findTapGestureRecognizer.Tapped -= FindTapGestureRecognizerOnTapped;
            _findBorderLayout.GestureRecognizers.Remove(_findTapGestureRecognizer);
            _findTapGestureRecognizer = null;

            _callImage.Source = null;
            _findImage.Source = null;

            BindingContext = null;
            View = null;
        }
    }
}
