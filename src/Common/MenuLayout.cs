/*
 * Implements a slide-out side menu: an absolute layout holding a category list view, plus a
 * translucent full-screen button that blocks touches on the page content while the menu is open.
 * The menu and a companion RelativeLayout are shifted together by the scaled menu width, either
 * animated by ActivateOrDeactivateMenu, dragged step by step by PanMenu, or snapped shut by
 * DeactivateInstant, all sharing IsMenuOpen, IsMenuMoving, bIsAnimationWorking, offsetX and
 * lastLayout. The cart layout reached through MyDevice is checked so the menu does not move while
 * the cart moves or animates. Prompt dialogs collect suggestion or feedback text, send it to the
 * remote model with a type number (0 or 1) and report the outcome with an alert, while feedback
 * forms are pushed as popups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Acr.UserDialogs;
using Parse;
using Plugin.ExternalMaps;
using Rg.Plugins.Popup.Services;

using Xamarin.Forms;
using fenravio.Common.CustomRenderers;
using fenravio.Common.Objects;
using fenravio.Common.Utilities;
using fenravio.Common.ViewCells;
using fenravio.Models.Local;
using fenravio.Models.Remote;
using System.Collections.ObjectModel;
using FFImageLoading.Forms;

namespace fenravio.Common
{
    public class MenuLayout : AbsoluteLayout
    {
        /// <summary>
        /// Unscaled width; every use goes through MyDevice.GetScaledSize, so a fully open menu sits
        /// at offsetX = GetScaledSize(517).
        /// </summary>
        public double mMenuWidth = 517;
        public Label userNameLabel;
        public MenuLayoutGridViewHeader _menuLayoutGridViewHeader;
        /// <summary>
        /// ActivateOrDeactivateMenu reads this as the current state and inverts it when it starts
        /// an animation, so callers can preset it to force a direction.
        /// </summary>
        public bool IsMenuOpen;
        /// <summary>
        /// Guards PanMenu: each step sets it true and only the clamp branches or the toggle's
        /// completion reset it.
        /// </summary>
        public bool IsMenuMoving;
        /// <summary>
        /// Added to the companion layout while the menu is open and removed on close; its Clicked
        /// handler is always attached together with the add and detached together with the remove,
        /// so the handler is never doubled.
        /// </summary>
        private Button InputBlockerForSwipeMenu;
        public CartLayout mCartLayout;
        /// <summary>
        /// Set by ActivateOrDeactivateMenu and cleared in animation continuations; while true,
        /// further toggles are ignored and DeactivateInstant aborts the running animations.
        /// </summary>
        public bool bIsAnimationWorking = false;
        /// <summary>
        /// Horizontal translation shared by the menu and the companion layout: 0 when closed,
        /// scaled menu width when open.
        /// </summary>
        private double offsetX;
        private IDisposable suggestionPopup;
        private IDisposable complaintPopup;
        private PromptConfig suggestionPopupConfig;
        private PromptConfig complaintPopupConfig;
        private readonly CustomizableListView _categoryButtonListView;
        /// <summary>
        /// Remembered by ActivateOrDeactivateMenu so DeactivateInstant can act on the same layout;
        /// DeactivateInstant depends on a toggle having run first.
        /// </summary>
        private RelativeLayout lastLayout;

        public ObservableCollection<Category> MenuCategoryListItemSource = new ObservableCollection<Category>();
        public List<Category> MenuCategoryList;

        public MenuLayout(bool isEconomy = false)
        {
            InstantiateSuggestionPopup();
            InstantiateComplaintPopup();
            offsetX = 0;


            // Shifts the whole menu up by 6 units.
            this.Margin = new Thickness(0, -6, 0, 0);
           


            mCartLayout = MyDevice.mCartLayout;


            this.WidthRequest = MyDevice.GetScaledSize(mMenuWidth);
            this.HeightRequest = MyDevice.ScreenHeight;
            this.Padding = 0;


            // Sized 20 scaled units beyond the screen in each direction; placed at (-10, -10) by
            // the toggle, it overhangs every edge by 10. An alpha of 70 out of 255 gives a
            // translucent black shade.
            InputBlockerForSwipeMenu = new Button
            {
                WidthRequest = MyDevice.ScreenWidth + MyDevice.GetScaledSize(20),
                HeightRequest=MyDevice.ScreenHeight+ MyDevice.GetScaledSize(20),
                BackgroundColor= Color.FromRgba(0,0,0,70),
                BorderColor=Color.FromRgba(0,0,0,70),
                BorderWidth=0,
                CornerRadius=0,
            };


            _menuLayoutGridViewHeader = new MenuLayoutGridViewHeader(mMenuWidth);
            // The list and its header are the layout's only child, placed at the origin; rows are
            // not selectable and separators are hidden.
            _categoryButtonListView = new CustomizableListView()
            {
                HeightRequest = MyDevice.ScreenHeight,
                WidthRequest = MyDevice.GetScaledSize(mMenuWidth),
                ItemTemplate = new DataTemplate(typeof(MenuMainCategoryCell)),
                Header = _menuLayoutGridViewHeader,
                HasUnevenRows = true,
                IsSelectionEnabled = false,
                SeparatorColor=Color.Transparent,
                VerticalOptions=LayoutOptions.Start,
                RowSpacing=0,
                SeparatorVisibility=SeparatorVisibility.None
            };
            
                           
            this.Children.Add(_categoryButtonListView, new Point(0, 0));  
        }

        public void InstantiateSuggestionPopup()
        {
            suggestionPopupConfig = new PromptConfig();
            suggestionPopupConfig.InputType = InputType.Name;
            // The message text includes MyDevice.Brand.
            suggestionPopupConfig.Message = "You may suggest a product to be added to our inventory. Depending on " + MyDevice.Brand+ "'s stock ability, we will add it.";
            suggestionPopupConfig.Title = "Suggest a Product";
            suggestionPopupConfig.OkText = "Send";
            suggestionPopupConfig.Placeholder = "Product name / description";
            // The prompt's OK or cancel result is delivered to SuggestionPopupReturned.
            suggestionPopupConfig.OnAction += SuggestionPopupReturned;
        }

        public void OpenSuggestionPopup()
        {
            // The returned handle is kept so the result handler can dismiss the dialog.
            suggestionPopup = UserDialogs.Instance.Prompt(suggestionPopupConfig);
        }

        /// <summary>
        /// Only a confirmed, non-blank entry is sent, with type 0; the loading overlay covers only
        /// the remote call, and the dialog handle is disposed on every path, including cancel.
        /// </summary>
        async void SuggestionPopupReturned(PromptResult ret)
        {
            if (ret.Ok && !string.IsNullOrWhiteSpace(ret.Value))
            {
                MyDevice.rootPage.ShowLoading();
                bool gotReturn = await fenravio.Models.Remote.SuggestModel.SendSuggestionToRemote(ret.Value,0);                
                MyDevice.rootPage.HideLoading();
                if (gotReturn)
                {
                    AlertClass SuggestionSendedSuccesfullyAlert = AlertModel.GetAlert(AlertType.Suggestion_SendedSuccesfully_Alert);

                    await Application.Current.MainPage.DisplayAlert(SuggestionSendedSuccesfullyAlert.Title, SuggestionSendedSuccesfullyAlert.Message, SuggestionSendedSuccesfullyAlert.OkText);
                }
                else
                {
                    AlertClass ConnectionAlert = AlertModel.GetAlert(AlertType.Connection_Alert);

                    await Application.Current.MainPage.DisplayAlert(ConnectionAlert.Title, ConnectionAlert.Message, ConnectionAlert.OkText);
                }
            }
            suggestionPopup.Dispose();
        }

        public void InstantiateComplaintPopup()
        {
            complaintPopupConfig = new PromptConfig();
            complaintPopupConfig.InputType = InputType.Name;
            complaintPopupConfig.Message = "You may write your feedback here in order to help us improve the application.";
            complaintPopupConfig.Title = "Feedback";
            complaintPopupConfig.OkText = "Send";
            complaintPopupConfig.Placeholder = "Feedback";
            complaintPopupConfig.OnAction += ComplaintPopupReturned;
        }

        /// <summary>
        /// Does not use complaintPopupConfig: it pushes the same feedback form as
        /// OpenFeedbackForm(false) and swallows any exception from the push.
        /// </summary>
        public async void OpenComplaintPopup()
        {

            try
            {

                FeedbackFormPopUpView view = new FeedbackFormPopUpView(isFromNotification: false);

                await PopupNavigation.Instance.PushAsync(view);
    
            }
            catch (Exception e)
            {
                return;
            }
        }

        /// <summary>
        /// Mirrors SuggestionPopupReturned but sends the text with type 1 and shows the
        /// complaint-sent alert on success.
        /// </summary>
        async void ComplaintPopupReturned(PromptResult ret)
        {
            if (ret.Ok && !string.IsNullOrWhiteSpace(ret.Value))
            {
                MyDevice.rootPage.ShowLoading();
                bool gotReturn = await fenravio.Models.Remote.SuggestModel.SendSuggestionToRemote(ret.Value,1);
                MyDevice.rootPage.HideLoading();
                if (gotReturn)
                {
                    AlertClass ComplaintMessageSentAlert = AlertModel.GetAlert(AlertType.Complaint_SentSuccesully_Alert);

                    await Application.Current.MainPage.DisplayAlert(ComplaintMessageSentAlert.Title, ComplaintMessageSentAlert.Message, ComplaintMessageSentAlert.OkText);
                }
                else
                {
                    AlertClass ConnectionAlert = AlertModel.GetAlert(AlertType.Connection_Alert);

                    await Application.Current.MainPage.DisplayAlert(ConnectionAlert.Title, ConnectionAlert.Message, ConnectionAlert.OkText);
                }
            }
            complaintPopup.Dispose();
        }

        /// <summary>
        /// Presets IsMenuOpen to true so the toggle takes its closing branch; if the toggle returns
        /// early because an animation is running, the preset value stays.
        /// </summary>
        public void ClosePanMenu(RelativeLayout otherLayout,MR.Gestures.RelativeLayout mainLayout)
        {

            IsMenuOpen = true;
            ActivateOrDeactivateMenu(otherLayout, mainLayout);
        }


        /// <summary>
        /// Presets IsMenuOpen to false so the toggle takes its opening branch.
        /// </summary>
        public void OpenPanMenu(RelativeLayout otherLayout,MR.Gestures.RelativeLayout mainLayout)
        {

            IsMenuOpen = false;
            ActivateOrDeactivateMenu(otherLayout, mainLayout);
        }

        /// <summary>
        /// Ignored while the cart is moving or when the drag has a vertical component larger than
        /// 2. After a step that only changes offsetX, IsMenuMoving stays true, so later calls do
        /// nothing until ActivateOrDeactivateMenu's completion resets it.
        /// </summary>
        public void PanMenu(RelativeLayout otherLayout,RelativeLayout mainLayout, Point point, string direction)
        {
            if (!MyDevice.mCartLayout.IsCartMoving && Math.Abs(point.Y) <= 2)
            {

                if (IsMenuMoving == false)
                {
                    IsMenuMoving = true;
                    if (direction == "left")
                    {
                        // Past the closed edge: clamp to 0, mark closed and drop the blocker.
                        if (offsetX < 0)
                        {
                            offsetX = 0;
                            IsMenuMoving = false;
                            IsMenuOpen = false;
                            if (otherLayout.Children.Contains(InputBlockerForSwipeMenu))
                            {
                                this.InputBlockerForSwipeMenu.Clicked -= OnSwipeClicked;
                                otherLayout.Children.Remove(InputBlockerForSwipeMenu);
                            }
                        }
                        else if (offsetX > 0)
                        {
                            // Example: offsetX 120 with point.X -30 gives 90; the clamp only
                            // happens on a later call, so a single step may pass 0.
                            offsetX = offsetX + point.X;
                        }
                        else
                        {
                            // offsetX exactly 0: already closed, only the state and blocker are
                            // reset.
                            IsMenuMoving = false;
                            IsMenuOpen = false;
                            if (otherLayout.Children.Contains(InputBlockerForSwipeMenu))
                            {
                                this.InputBlockerForSwipeMenu.Clicked -= OnSwipeClicked;
                                otherLayout.Children.Remove(InputBlockerForSwipeMenu);
                            }
                        }

                    }
                    else if (direction == "right")
                    {
                        // Past the open edge: clamp to the scaled width and mark open.
                        if (offsetX > MyDevice.GetScaledSize(mMenuWidth))
                        {
                            offsetX = MyDevice.GetScaledSize(mMenuWidth);
                            IsMenuMoving = false;
                            IsMenuOpen = true;
                        }
                        else if (offsetX < MyDevice.GetScaledSize(mMenuWidth))
                        {
                             // Example: scaled width 300, offsetX 0, point.X 40 gives 40, and the
                             // blocker is added at (0, 0) instead of the toggle's (-10, -10).
                             offsetX = offsetX + point.X;
 

                            if (!otherLayout.Children.Contains(InputBlockerForSwipeMenu))
                            {



                                otherLayout.Children.Add(InputBlockerForSwipeMenu, Constraint.Constant(MyDevice.GetScaledSize(0)), Constraint.Constant(0));
                                this.InputBlockerForSwipeMenu.Clicked += OnSwipeClicked;
                            }
                        }
                        else
                        {
                            // offsetX exactly at the scaled width: already open.
                            IsMenuMoving = false;
                            IsMenuOpen = true;
                        }

                    }


                    // Only the X of these rectangles is used; both views move to the same offsetX.
                    Rectangle menuBounds = new Rectangle(new Point(offsetX, 0), new Size(this.Bounds.Width, this.Bounds.Height));
                    Rectangle mainBounds = new Rectangle(new Point(offsetX, 0), new Size(otherLayout.Bounds.Width, otherLayout.Bounds.Height));

                    // A 1 ms duration makes the drag follow the finger almost immediately.
                    otherLayout.TranslateTo(mainBounds.X, mainBounds.Y, 1, Easing.Linear);
                    this.TranslateTo(menuBounds.X, menuBounds.Y, 1, Easing.Linear).ContinueWith(antecendent => bIsAnimationWorking = false);
                }
            }
        }

        /// <summary>
        /// Closes the menu without animation: aborts running translations by their "TranslateTo"
        /// handle, then sets TranslationX directly.
        /// </summary>
        public void DeactivateInstant()
        {
            if (this.bIsAnimationWorking)
            {
                this.lastLayout.AbortAnimation("TranslateTo");
                this.AbortAnimation("TranslateTo");
                this.bIsAnimationWorking = false;
            }

            if (this.IsMenuOpen)
            {
                IsMenuOpen = false;


                offsetX = 0;

                // Only X (0) is used below; the sizes do not affect the result.
                Rectangle menuBounds = new Rectangle(new Point(0, 0), new Size(MyDevice.GetScaledSize(mMenuWidth), this.Bounds.Height));
                Rectangle mainBounds = new Rectangle(new Point(0, 0), new Size(lastLayout.Bounds.Width, lastLayout.Bounds.Height));


                if (lastLayout.Children.Contains(InputBlockerForSwipeMenu))
                {

                    this.InputBlockerForSwipeMenu.Clicked -= OnSwipeClicked;
                    lastLayout.Children.Remove(InputBlockerForSwipeMenu);
                }


                this.TranslationX = menuBounds.X;
                lastLayout.TranslationX = mainBounds.X;

            }
        }

        /// <summary>
        /// Toggles the menu with an animation of MyDevice.AnimationTimer length. It does nothing
        /// while the cart or this menu is already animating, and marks itself animating before it
        /// starts.
        /// </summary>
        public void ActivateOrDeactivateMenu(RelativeLayout otherLayout, MR.Gestures.RelativeLayout mainLayout)
        {
            if (MyDevice.mCartLayout.bIsAnimationWorking)
                return;

            if (this.bIsAnimationWorking)
                return;

            lastLayout = otherLayout;
            



            this.bIsAnimationWorking = true;
            Rectangle menuBounds;
            Rectangle mainBounds;
            if (!IsMenuOpen)
            {
                // Opening: both views move right by the scaled menu width.
                offsetX = MyDevice.GetScaledSize(mMenuWidth);
                menuBounds = new Rectangle(new Point(MyDevice.GetScaledSize(mMenuWidth), 0), new Size(this.Bounds.Width, this.Bounds.Height));
                mainBounds = new Rectangle(new Point(MyDevice.GetScaledSize(mMenuWidth), 0), new Size(otherLayout.Bounds.Width, otherLayout.Bounds.Height));


                if (!otherLayout.Children.Contains(InputBlockerForSwipeMenu))
                {

                       // The offset of -10 together with the oversized button covers the whole
                       // screen, including its edges.
                       otherLayout.Children.Add(InputBlockerForSwipeMenu, Constraint.Constant(MyDevice.GetScaledSize(-10)), Constraint.Constant(MyDevice.GetScaledSize(-10)));
                       this.InputBlockerForSwipeMenu.Clicked += OnSwipeClicked;

                }

                if (ParseUser.CurrentUser != null)
                {
                    // Names are upper-cased and joined with a space; a missing key contributes an
                    // empty string, so a user with only a first name gets that name followed by a
                    // space.
                    UserCell._nameLabel.Text = (ParseUser.CurrentUser.ContainsKey("FirstName") ? ParseUser.CurrentUser.Get<string>("FirstName").ToUpper() : "") + " " + (ParseUser.CurrentUser.ContainsKey("LastName") ? ParseUser.CurrentUser.Get<string>("LastName").ToUpper() : "");
                }
                else
                {
                    UserCell._nameLabel.Text = "User Name";
                }

            }
            else
            {
                // Closing: both views return to 0 and the blocker is removed along with its
                // handler.
                offsetX = 0;
                menuBounds = new Rectangle(new Point(0, 0), new Size(MyDevice.GetScaledSize(mMenuWidth), this.Bounds.Height));
                mainBounds = new Rectangle(new Point(0, 0), new Size(otherLayout.Bounds.Width, otherLayout.Bounds.Height));

                if (otherLayout.Children.Contains(InputBlockerForSwipeMenu))
                {

                    this.InputBlockerForSwipeMenu.Clicked -= OnSwipeClicked;
                    otherLayout.Children.Remove(InputBlockerForSwipeMenu);

                }

            }

            // The menu's own animation is not awaited; completion is tracked only through the
            // companion layout's animation.
            this.TranslateTo(menuBounds.X, menuBounds.Y, MyDevice.AnimationTimer, Easing.Linear);

            // When the companion layout's animation finishes, a new toggle is allowed again and
            // IsMenuMoving is reset, which also re-enables PanMenu.
            otherLayout.TranslateTo(mainBounds.X, mainBounds.Y, MyDevice.AnimationTimer, Easing.Linear).ContinueWith(antecendent =>
            {
                this.bIsAnimationWorking = false;
                this.IsMenuMoving = false;
            });
            // Inverted at once, before the animation ends, so the flag already shows the target
            // state while the views are moving.
            IsMenuOpen = !IsMenuOpen;
        }

        /// <summary>
        /// Toggles using the current page's layouts; when triggered by a blocker click the menu is
        /// open, so this closes it.
        /// </summary>
        public void ResetPosition()
        {
            ActivateOrDeactivateMenu(MyDevice.currentPage.mMidLayout, MyDevice.currentPage.mMainLayout);
        }



        public void OnSwipeClicked(object sender, EventArgs e)
        {
            this.ResetPosition();
        }

        /// <summary>
        /// Pushes the feedback form as a popup; any exception from the push is swallowed and the
        /// method returns quietly.
        /// </summary>
        public async void OpenFeedbackForm(bool isFromNotification= false)
        {
            try
            {
                FeedbackFormPopUpView view = new FeedbackFormPopUpView(isFromNotification);

                await PopupNavigation.Instance.PushAsync(view);

            }
            catch (Exception e)
            {
                return;
            }
        }
    }
}
