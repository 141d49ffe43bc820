/*
 * Full-screen modal overlay: a half-transparent black backdrop covers the screen and catches taps,
 * and caller content is centred on top, optionally inside a scroll view. The constructor registers
 * the popup in the root page's PopupQueue but does not add it to ParentLayout, and PopulateContent
 * must be called after construction to place any content. Destroy, reached directly or through a
 * backdrop tap, detaches the popup from its parent, notifies PopupDestroyed listeners, tears down
 * the backdrop and gesture, and rebuilds the queue without this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;
using fenravio.Common.Utilities;

namespace fenravio.Common
{
    public class CustomPopup : BorderAbsoluteLayout, IDisposable
    {
        public event Action<CustomPopup> PopupDestroyed;
        private TapGestureRecognizer _tapShadedGestureRecognizer;
        private ScrollView _contentScrollView;
        private AbsoluteLayout _background;
        public Layout ParentLayout;
        private bool _isScrollable;
        private View _content;
        /// <summary>
        /// When false, backdrop taps are ignored and only an explicit Destroy call closes the
        /// popup.
        /// </summary>
        private bool _shouldDestroyOnShadedTapped;

        public CustomPopup(Layout parentLayout, bool isScrollable, bool destroyOnShadedTapped = true)
        {
            _shouldDestroyOnShadedTapped = destroyOnShadedTapped;

            _isScrollable = isScrollable;

            ParentLayout = parentLayout;

            WidthRequest = MyDevice.ScreenWidth;
            HeightRequest = MyDevice.ScreenHeight;
            BackgroundColor = Color.Transparent;

            _background = new AbsoluteLayout
            {
                BackgroundColor = Color.FromRgba(0, 0, 0, 0.5)
            };

            _tapShadedGestureRecognizer = new TapGestureRecognizer();
            _tapShadedGestureRecognizer.Tapped += OnShadedTapped;

            _background.GestureRecognizers.Add(_tapShadedGestureRecognizer);

            // The backdrop is added first, so content added later by PopulateContent draws above
            // it and takes taps before it.
            Children.Add(_background, new Rectangle(0, 0, MyDevice.ScreenWidth, MyDevice.ScreenHeight));

            MyDevice.rootPage.PopupQueue.Enqueue(this);
        }

        /// <summary>
        /// Only the top-left point is set; the size comes from the scroll view's requests or the
        /// content's own. With a 640 screen width and popupWidth 400, x is (640 - 400) / 2 = 120
        /// plus xOffSet.
        /// </summary>
        public void PopulateContent(View content, double popupWidth, double popupHeight, double xOffSet = 0, double yOffset = 0)
        {
            _content = content;
            if (_isScrollable)
            {
                _contentScrollView = new ScrollView()
                {
                    Content = content,
                    WidthRequest = popupWidth,
                    HeightRequest = popupHeight


                };

                Children.Add(_contentScrollView, new Point((MyDevice.ScreenWidth - popupWidth) / 2 + xOffSet,
                    (MyDevice.ScreenHeight - popupHeight) / 2 + yOffset));
            }
            else
            {
                Children.Add(content, new Point((MyDevice.ScreenWidth - popupWidth) / 2 + xOffSet,
                    (MyDevice.ScreenHeight - popupHeight) / 2 + yOffset));
            }

        }

        public void OnShadedTapped(object sender, EventArgs e)
        {
            if (_shouldDestroyOnShadedTapped)
                Destroy();
        }

        /// <summary>
        /// Content is disposed and removed from the parent before listeners are told, then this
        /// popup leaves the queue; only absolute and relative parents are handled.
        /// </summary>
        public void Destroy()
        {
            (_content as IDisposable)?.Dispose();

            if (ParentLayout is AbsoluteLayout)
                (ParentLayout as AbsoluteLayout).Children.Remove(this);

            if (ParentLayout is RelativeLayout)
                (ParentLayout as RelativeLayout).Children.Remove(this);

            PopupDestroyed?.Invoke(this);

            // Dispose is async void, so Destroy moves on to rebuild the queue without waiting for
            // the delayed teardown inside it.
            Dispose();

            // The rebuilt queue keeps the other popups in their original order.
            MyDevice.rootPage.PopupQueue = new Queue<CustomPopup>(MyDevice.rootPage.PopupQueue.Where(popup => popup != this));

        }

        public async void Dispose()
        {
            try
            {
                _tapShadedGestureRecognizer.Tapped -= OnShadedTapped;

                // Everything below runs only after this 10 ms delay, by which point Destroy has
                // already returned to its caller.
                await System.Threading.Tasks.Task.Delay(10);
                _background?.GestureRecognizers?.Remove(_tapShadedGestureRecognizer);
                _tapShadedGestureRecognizer = null;

                Children?.Remove(_background);
                _background = null;

                // Non-scrollable content is never a scroll view's child; it was added straight to
                // Children and is not removed here.
                if (_isScrollable)
                    Children?.Remove(_contentScrollView);

                _contentScrollView = null;
                _content = null;

                GC.Collect();
            }
            catch (Exception ex)
            {
                // Errors are reported to App Center instead of being thrown, because an async void
                // method has no task to carry them back to the caller.
                Crashes.TrackError(ex);
            }

        }
    }
}
