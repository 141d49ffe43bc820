/*
 * A five-star rating control that spaces five images evenly across its requested width and keeps
 * one selection flag per star. The constructor builds the images, places them, then attaches one
 * tap recognizer per star. Each tap handler acts on its own star's flag: tapping an unlit star n
 * lights stars 1 through n, and tapping a lit star n leaves only stars 1 through n-1 lit. Each
 * handler sets every flag together with the matching on or off image. TotalStarsSelected reads the
 * flags back as a count, and Dispose clears the images and detaches the taps.
 */
using System;
using Xamarin.Forms;
using FFImageLoading.Forms;
using fenravio.Common.Utilities;
using System.Collections.Generic;

namespace fenravio
{
    public class StarRatings : RelativeLayout
    {
        #region DataObjects

        /// <summary>
        /// The five star images; their Source swaps between the on and off png to show selection.
        /// </summary>
        private CachedImage _star1;
        private CachedImage _star2;
        private CachedImage _star3;
        private CachedImage _star4;

        private CachedImage _star5;

        /// <summary>
        /// One selection flag per star, set by the tap handlers together with each image Source;
        /// TotalStarsSelected reads only these flags, not the images.
        /// </summary>
        bool star1IsSelected;
        bool star2IsSelected;
        bool star3IsSelected;
        bool star4IsSelected;
        bool star5IsSelected;

        #endregion

        #region Custom Controls

        /// <summary>
        /// One recognizer per star, created at field initialization so RegisterEvents can attach
        /// them and UnregisterEvents can detach and null them.
        /// </summary>
        private TapGestureRecognizer _star1Tapped = new TapGestureRecognizer();
        private TapGestureRecognizer _star2Tapped = new TapGestureRecognizer();
        private TapGestureRecognizer _star3Tapped = new TapGestureRecognizer();
        private TapGestureRecognizer _star4Tapped = new TapGestureRecognizer();
        private TapGestureRecognizer _star5Tapped = new TapGestureRecognizer();

        /// <summary>
        /// The requested size is stored first because the star positions below are computed from
        /// WidthRequest and HeightRequest when the constraints are built.
        /// </summary>
        public StarRatings(double widthRequest, double heightRequest)
        {
            WidthRequest = widthRequest;
            HeightRequest = heightRequest;

            BackgroundColor = Color.Transparent;

            // Every star starts with the off image and every flag is false, so a new control
            // reports a rating of 0; all five images share identical settings.
            _star1 = new CachedImage { WidthRequest = MyDevice.GetScaledSize(45), HeightRequest = MyDevice.GetScaledSize(45), CacheDuration = TimeSpan.FromDays(0), DownsampleToViewSize = true, RetryCount = 10, RetryDelay = 250, Source = "Feedback_offStar.png", BitmapOptimizations = false, FadeAnimationEnabled = false };
            _star2 = new CachedImage { WidthRequest = MyDevice.GetScaledSize(45), HeightRequest = MyDevice.GetScaledSize(45), CacheDuration = TimeSpan.FromDays(0), DownsampleToViewSize = true, RetryCount = 10, RetryDelay = 250, Source = "Feedback_offStar.png", BitmapOptimizations = false, FadeAnimationEnabled = false };
            _star3 = new CachedImage { WidthRequest = MyDevice.GetScaledSize(45), HeightRequest = MyDevice.GetScaledSize(45), CacheDuration = TimeSpan.FromDays(0), DownsampleToViewSize = true, RetryCount = 10, RetryDelay = 250, Source = "Feedback_offStar.png", BitmapOptimizations = false, FadeAnimationEnabled = false };
            _star4 = new CachedImage { WidthRequest = MyDevice.GetScaledSize(45), HeightRequest = MyDevice.GetScaledSize(45), CacheDuration = TimeSpan.FromDays(0), DownsampleToViewSize = true, RetryCount = 10, RetryDelay = 250, Source = "Feedback_offStar.png", BitmapOptimizations = false, FadeAnimationEnabled = false };
            _star5 = new CachedImage { WidthRequest = MyDevice.GetScaledSize(45), HeightRequest = MyDevice.GetScaledSize(45), CacheDuration = TimeSpan.FromDays(0), DownsampleToViewSize = true, RetryCount = 10, RetryDelay = 250, Source = "Feedback_offStar.png", BitmapOptimizations = false, FadeAnimationEnabled = false };

            // The width is split into five equal slots and star 1 is centered in the first;
            // vertically each star is centered in the height. Example: width 300 and star width 45
            // give a slot of 60 and x = (60 - 45) / 2 = 7.5.
            Children.Add(_star1,
                Constraint.Constant((WidthRequest / 5 - _star1.WidthRequest) / 2),
                Constraint.Constant((HeightRequest - _star1.HeightRequest) / 2));

            // Each later star starts one gap after the right edge of the star before it:
            // continuing the example, star 1 ends at 52.5, so star 2 sits at 52.5 + 15 = 67.5,
            // which is 60 + 7.5, centered in the second slot. Because of this chain, a star moves
            // whenever the one before it moves.
            Children.Add(_star2,
                Constraint.RelativeToView(_star1, (layout, view) => view.Bounds.Right + (WidthRequest / 5 - _star2.WidthRequest)),
                Constraint.Constant((HeightRequest - _star2.HeightRequest) / 2));

            Children.Add(_star3,
                Constraint.RelativeToView(_star2, (layout, view) => view.Bounds.Right + (WidthRequest / 5 - _star3.WidthRequest)),
                Constraint.Constant((HeightRequest - _star3.HeightRequest) / 2));

            Children.Add(_star4,
                Constraint.RelativeToView(_star3, (layout, view) => view.Bounds.Right + (WidthRequest / 5 - _star4.WidthRequest)),
                Constraint.Constant((HeightRequest - _star4.HeightRequest) / 2));

            Children.Add(_star5,
                Constraint.RelativeToView(_star4, (layout, view) => view.Bounds.Right + (WidthRequest / 5 - _star5.WidthRequest)),
                Constraint.Constant((HeightRequest - _star5.HeightRequest) / 2));

            // Taps are wired only after every star exists and is in the layout.
            RegisterEvents();
        }

        /// <summary>
        /// Tapping star 1 toggles its own flag: when it becomes set only star 1 is lit, and when it
        /// becomes clear every star is off, giving a rating of 0. Stars 2 to 5 are cleared in both
        /// branches.
        /// </summary>
        private void Star1TapGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
        {
            star1IsSelected = !star1IsSelected;

            if (star1IsSelected)
            {
                star1IsSelected = true;
                _star1.Source = "Feedback_onStar.png";

                // reset other states
                star2IsSelected = false;
                _star2.Source = "Feedback_offStar.png";

                star3IsSelected = false;
                _star3.Source = "Feedback_offStar.png";

                star4IsSelected = false;
                _star4.Source = "Feedback_offStar.png";

                star5IsSelected = false;
                _star5.Source = "Feedback_offStar.png";
            }
            else
            {
                star1IsSelected = false;
                _star1.Source = "Feedback_offStar.png";

                // reset other states
                star2IsSelected = false;
                _star2.Source = "Feedback_offStar.png";

                star3IsSelected = false;
                _star3.Source = "Feedback_offStar.png";

                star4IsSelected = false;
                _star4.Source = "Feedback_offStar.png";

                star5IsSelected = false;
                _star5.Source = "Feedback_offStar.png";
            }
        }

        /// <summary>
        /// The branch depends on star 2's own flag, not on the current rating: tapping an unlit
        /// star 2 lights stars 1 and 2, and tapping a lit one leaves only star 1 lit. Example: with
        /// 4 stars lit, star 2 is already set, so a tap clears it and the rating drops to 1.
        /// </summary>
        private void Star2TapGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
        {
            star2IsSelected = !star2IsSelected;

            if (star2IsSelected)
            {
                star1IsSelected = true;
                _star1.Source = "Feedback_onStar.png";

                star2IsSelected = true;
                _star2.Source = "Feedback_onStar.png";

                // reset other states
                star3IsSelected = false;
                _star3.Source = "Feedback_offStar.png";

                star4IsSelected = false;
                _star4.Source = "Feedback_offStar.png";

                star5IsSelected = false;
                _star5.Source = "Feedback_offStar.png";
            }
            else
            {
                star1IsSelected = true;
                _star1.Source = "Feedback_onStar.png";

                star2IsSelected = false;
                _star2.Source = "Feedback_offStar.png";

                // reset other states
                star3IsSelected = false;
                _star3.Source = "Feedback_offStar.png";

                star4IsSelected = false;
                _star4.Source = "Feedback_offStar.png";

                star5IsSelected = false;
                _star5.Source = "Feedback_offStar.png";
            }
        }

        /// <summary>
        /// Same pattern for star 3: if star 3 was off, stars 1 to 3 light; if it was on, stars 1
        /// and 2 stay lit and stars 3 to 5 go off.
        /// </summary>
        private void Star3TapGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
        {
            star3IsSelected = !star3IsSelected;

            if (star3IsSelected)
            {
                star1IsSelected = true;
                _star1.Source = "Feedback_onStar.png";

                star2IsSelected = true;
                _star2.Source = "Feedback_onStar.png";

                star3IsSelected = true;
                _star3.Source = "Feedback_onStar.png";

                // reset other states
                star4IsSelected = false;
                _star4.Source = "Feedback_offStar.png";

                star5IsSelected = false;
                _star5.Source = "Feedback_offStar.png";
            }
            else
            {
                star1IsSelected = true;
                _star1.Source = "Feedback_onStar.png";

                star2IsSelected = true;
                _star2.Source = "Feedback_onStar.png";

                star3IsSelected = false;
                _star3.Source = "Feedback_offStar.png";

                // reset other states
                star4IsSelected = false;
                _star4.Source = "Feedback_offStar.png";

                star5IsSelected = false;
                _star5.Source = "Feedback_offStar.png";
            }
        }

        /// <summary>
        /// Same pattern for star 4: tapping an unlit star 4 yields a rating of 4, and tapping a lit
        /// one yields 3.
        /// </summary>
        private void Star4TapGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
        {
            star4IsSelected = !star4IsSelected;

            if (star4IsSelected)
            {
                star1IsSelected = true;
                _star1.Source = "Feedback_onStar.png";

                star2IsSelected = true;
                _star2.Source = "Feedback_onStar.png";

                star3IsSelected = true;
                _star3.Source = "Feedback_onStar.png";

                star4IsSelected = true;
                _star4.Source = "Feedback_onStar.png";

                // reset other states
                star5IsSelected = false;
                _star5.Source = "Feedback_offStar.png";
            }
            else
            {
                star1IsSelected = true;
                _star1.Source = "Feedback_onStar.png";

                star2IsSelected = true;
                _star2.Source = "Feedback_onStar.png";

                star3IsSelected = true;
                _star3.Source = "Feedback_onStar.png";

                star4IsSelected = false;
                _star4.Source = "Feedback_offStar.png";

                // reset other states
                star5IsSelected = false;
                _star5.Source = "Feedback_offStar.png";
            }
        }

        /// <summary>
        /// Star 5 has no stars after it, so the two branches differ only in star 5 itself: tapping
        /// it when off gives 5, and when on gives 4.
        /// </summary>
        private void Star5TapGestureRecognizerOnTapped(object sender, EventArgs eventArgs)
        {
            star5IsSelected = !star5IsSelected;

            if (star5IsSelected)
            {
                star1IsSelected = true;
                _star1.Source = "Feedback_onStar.png";

                star2IsSelected = true;
                _star2.Source = "Feedback_onStar.png";

                star3IsSelected = true;
                _star3.Source = "Feedback_onStar.png";

                star4IsSelected = true;
                _star4.Source = "Feedback_onStar.png";

                star5IsSelected = true;
                _star5.Source = "Feedback_onStar.png";
            }
            else
            {
                star1IsSelected = true;
                _star1.Source = "Feedback_onStar.png";

                star2IsSelected = true;
                _star2.Source = "Feedback_onStar.png";

                star3IsSelected = true;
                _star3.Source = "Feedback_onStar.png";

                star4IsSelected = true;
                _star4.Source = "Feedback_onStar.png";

                star5IsSelected = false;
                _star5.Source = "Feedback_offStar.png";
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Counts selected stars by matching the flags against unbroken runs that start at star 1,
        /// checked from 5 down to 1. The handlers only ever leave such a run; for example, flags
        /// on, on, on, off, off return 3. Any other combination falls through to 0.
        /// </summary>
        public int TotalStarsSelected
        {
            get
            {
                if (star1IsSelected && star2IsSelected && star3IsSelected && star4IsSelected && star5IsSelected)
                {
                    return 5;
                }
                else if (star1IsSelected && star2IsSelected && star3IsSelected && star4IsSelected && !star5IsSelected)
                {
                    return 4;
                }
                else if (star1IsSelected && star2IsSelected && star3IsSelected && !star4IsSelected && !star5IsSelected)
                {
                    return 3;
                }
                else if (star1IsSelected && star2IsSelected && !star3IsSelected && !star4IsSelected && !star5IsSelected)
                {
                    return 2;
                }
                else if (star1IsSelected && !star2IsSelected && !star3IsSelected && !star4IsSelected && !star5IsSelected)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
        }

        #endregion

        #region Event Registration

        /// <summary>
        /// Attaches each recognizer to its own star image and subscribes that star's handler, so a
        /// tap on star n runs only handler n.
        /// </summary>
        void RegisterEvents()
        {
            _star1.GestureRecognizers.Add(_star1Tapped);
            _star1Tapped.Tapped += Star1TapGestureRecognizerOnTapped;

            _star2.GestureRecognizers.Add(_star2Tapped);
            _star2Tapped.Tapped += Star2TapGestureRecognizerOnTapped;

            _star3.GestureRecognizers.Add(_star3Tapped);
            _star3Tapped.Tapped += Star3TapGestureRecognizerOnTapped;

            _star4.GestureRecognizers.Add(_star4Tapped);
            _star4Tapped.Tapped += Star4TapGestureRecognizerOnTapped;

            _star5.GestureRecognizers.Add(_star5Tapped);
            _star5Tapped.Tapped += Star5TapGestureRecognizerOnTapped;
        }

        /// <summary>
        /// Clearing the image sources removes the star images from view, then the taps are
        /// detached. Because UnregisterEvents sets the recognizer fields to null, this is a
        /// one-time teardown.
        /// </summary>
        public void Dispose()
        {
            _star1.Source = null;
            _star2.Source = null;
            _star3.Source = null;
            _star4.Source = null;
            _star5.Source = null;
            UnregisterEvents();
        }

        /// <summary>
        /// Each recognizer is removed from its star and its handler unsubscribed before the field
        /// is nulled, since both steps need the field.
        /// </summary>
        void UnregisterEvents()
        {
            _star1.GestureRecognizers.Remove(_star1Tapped);
            _star1Tapped.Tapped -= Star1TapGestureRecognizerOnTapped;
            _star1Tapped = null;

            _star2.GestureRecognizers.Remove(_star2Tapped);
            _star2Tapped.Tapped -= Star2TapGestureRecognizerOnTapped;
            _star2Tapped = null;

            _star3.GestureRecognizers.Remove(_star3Tapped);
            _star3Tapped.Tapped -= Star3TapGestureRecognizerOnTapped;
            _star3Tapped = null;

            _star4.GestureRecognizers.Remove(_star4Tapped);
            _star4Tapped.Tapped -= Star4TapGestureRecognizerOnTapped;
            _star4Tapped = null;

            _star5.GestureRecognizers.Remove(_star5Tapped);
            _star5Tapped.Tapped -= Star5TapGestureRecognizerOnTapped;
            _star5Tapped = null;
        }

        #endregion
    }
}
