/*
 * Builds a sign-in screen and handles what happens after sign-in. The constructor lays out a logo,
 * a username field, a password field and label-plus-transparent-button pairs inside a
 * RelativeLayout, which sits in a ScrollView inside an AbsoluteLayout. RegisterEvents wires the
 * entries, buttons and reset label to their handlers and sets eventRegistered; NavigateToRootPage
 * checks that flag before calling UnregisterAllEvents. Sign-in first checks connectivity and logs
 * in through MyDevice.Login, then fetches addresses, favorites, cart products and stamps.
 * NavigateToRootPage then picks the next page from the user's active branch or saved addresses. A
 * stopwatch started in the constructor times this path, and the result is reported to two
 * analytics services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Windows.Input;
using FFImageLoading.Forms;
using fenravio.Models.Local;
using fenravio.Common;
using fenravio.Common.Utilities;
using Parse;
using FFImageLoading.Transformations;
using fenravio.Common.CustomRenderers;
using fenravio.UserRegistration;
using fenravio.Models.Remote;
using Plugin.Connectivity;
using fenravio.Common.Objects;
using Plugin.ExternalMaps;
using Plugin.ExternalMaps.Abstractions;
using fenravio.Location;
using Acr.UserDialogs;
using Xamarin.Forms.PlatformConfiguration;

namespace fenravio.MainViews
{
    //AbsoluteLayout -> ScrollView -> RelativeLayout
    public class LoginPage : IPage
    {
        /// <summary>
        /// Root of the scrolling content. Every widget is positioned in it by constraints, and it
        /// becomes the ScrollView's content.
        /// </summary>
        private RelativeLayout _mainLayout;
        private RootPage _rootPage;

        //* -> RelativeLayout; RelativeLayout -> Widgets;
        private CachedImage _logo;
        /// <summary>
        /// Username and password inputs. Both are also kept in _entryList, whose order decides
        /// where focus moves when an entry raises Completed.
        /// </summary>
        private CustomizableEntry _userNameEntry, _pinEntry;
        /// <summary>
        /// Transparent buttons laid over the matching labels at the same position and size, so taps
        /// on a label's area reach the button's Clicked handler.
        /// </summary>
        private Button _loginButton, _registerButton, _skipButton;
        /// <summary>
        /// Underlined label that opens the password reset prompt through forgotPassTapRecognizer.
        /// </summary>
        CustomizableLabel forgotPassLabel;
        /// <summary>
        /// Created in RegisterEvents and set back to null in UnregisterAllEvents, so it holds a
        /// value only while events are registered.
        /// </summary>
        TapGestureRecognizer forgotPassTapRecognizer;

        /// <summary>
        /// Started in the constructor and stopped just before SendDataToAnalytics runs on the
        /// branch paths of NavigateToRootPage. It therefore measures the time from page creation to
        /// opening the categories page.
        /// </summary>
        Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Handle returned by the prompt. ForgotPassPopupReturned disposes it after a reset request
        /// finishes, whether the request succeeded or failed.
        /// </summary>
        IDisposable ForgotPassPopup;
        /// <summary>
        /// Built once in InstantiateForgotPassPopup and reused for every prompt, so its OnAction
        /// handler is attached only once.
        /// </summary>
        PromptConfig ForgotPassPopupConfig;

        /// <summary>
        /// Outermost layout, sized to the screen and set as the page content.
        /// </summary>
        private AbsoluteLayout _mainAbsoluteLayout;
        /// <summary>
        /// Its HeightRequest shrinks by a scaled 85 when an entry gains focus and grows back by the
        /// same amount when the entry loses focus.
        /// </summary>
        private readonly ScrollView _mainScrollView;

        //Entry
        private readonly double _entryHeight = 65;
        /// <summary>
        /// Unscaled design width; every use goes through MyDevice.GetScaledSize. The entries start
        /// at 51, so in these unscaled numbers their right edge is at 51 + 566 = 617.
        /// </summary>
        private readonly double _entryWidth = 566;
        /// <summary>
        /// Extra width of each border box beyond its entry. The box starts 23 to the left of the
        /// entry (51 - 23 = 28) and is 566 + 23 = 589 wide, so both end at 617.
        /// </summary>
        private readonly double _boxViewWidth = 23;
        /// <summary>
        /// Vertical spacing base. The password row sits 25 - 10 = 15 below the username row, and
        /// the skip and sign-in row sits 25 + 10 = 35 below the password box.
        /// </summary>
        private readonly double _entryGap = 25;
        private readonly Color _registerTextColor = Color.FromRgb(141, 149, 151);
        private readonly Color _entryBackgroundColor = Color.White;
        /// <summary>
        /// Length limit that OnEntryTextChanged enforces on both entries.
        /// </summary>
        private readonly int _maxCharacterNumber = 35;

        //Events
        private bool eventRegistered = false;

        /// <summary>
        /// Focus order used by OnEntryCompleted: username first, then password.
        /// </summary>
        private readonly List<Entry> _entryList;
        /// <summary>
        /// Created hidden, because the show argument is false, with a black mask. ShowLoading and
        /// HideLoading toggle it.
        /// </summary>
        private readonly IProgressDialog _loadingDialog;

        /// <summary>
        /// Order matters here. InitRelativeLayout must run before _entryList is built and before
        /// RegisterEvents, because both read the entries, buttons and label it creates. The scroll
        /// view also needs _mainLayout as its content.
        /// </summary>
        public LoginPage()
        {
            // Starts the timing that SendDataToAnalytics later reports.
            stopwatch.Start();
            NavigationPage.SetHasNavigationBar(this, false);

            // Only iOS gets a 20-unit top padding; every other platform keeps the default padding.
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    Padding = new Thickness(0, 20, 0, 0);
                    break;
            }

            _mainAbsoluteLayout = new AbsoluteLayout
            {
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight
            };

            InitRelativeLayout();

            // Built only after InitRelativeLayout has assigned the fields. Any earlier, the list
            // would capture two nulls.
            _entryList = new List<Entry>() { _userNameEntry, _pinEntry };

            _loadingDialog = UserDialogs.Instance.Loading("Loading", null, null, false, MaskType.Black);

            // Scrolls vertically over a screen-sized layout. Its HeightRequest starts at the full
            // screen height and is then adjusted by OnEntryFocused and OnEntryUnfocused.
            _mainScrollView = new ScrollView
            {
                HeightRequest = MyDevice.ScreenHeight,
                Orientation = ScrollOrientation.Vertical,
                Content = _mainLayout,
            };

            // Attaches all handlers and sets eventRegistered to true.
            RegisterEvents();

            // Prepares the prompt config once, so tapping the reset label only has to show it.
            InstantiateForgotPassPopup();

            _mainAbsoluteLayout.Children.Add(_mainScrollView, new Point(0, MyDevice.GetScaledSize(0)));

            Content = _mainAbsoluteLayout;
        }

        /// <summary>
        /// Creates every widget and adds it to _mainLayout with constraints, mostly relative to
        /// sibling views. Children added later draw over earlier ones, which is why the transparent
        /// buttons are added last, on top of their labels.
        /// </summary>
        private void InitRelativeLayout()
        {
            _mainLayout = new RelativeLayout
            {
                Padding = 0,
                WidthRequest = MyDevice.ScreenWidth,
                HeightRequest = MyDevice.ScreenHeight,
                BackgroundColor = Color.White,
            };

            // Logo is 300 by 320 design units and is placed centred horizontally, 40 units from
            // the top.
            _logo = new CachedImage
            {
                WidthRequest = MyDevice.GetScaledSize(300),
                HeightRequest = MyDevice.GetScaledSize(320),
                Source = "loadingIcon.png"
            };

            _userNameEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                Keyboard = Keyboard.Plain,
                TextColor = _registerTextColor,
                Text = "",
                Placeholder = "Username / Email",
                PlaceholderColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                ShouldCenterVertically = true,
                IsPassword = false,
            };

            _pinEntry = new CustomizableEntry
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                Keyboard = Keyboard.Plain,
                TextColor = _registerTextColor,
                Text = "",
                Placeholder = "Password / PIN",
                PlaceholderColor = _registerTextColor,
                FontSize = MyDevice.FontSizeSmall,
                ShouldCenterVertically = true,
                IsPassword = true,
            };

            // Border drawn behind the username entry. It shares the entry's top and right edge but
            // reaches 23 units further left, which insets the text from the border.
            Border userNameEntryBox = new Border
            {
                WidthRequest = MyDevice.GetScaledSize(_boxViewWidth + _entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                BackgroundColor = _entryBackgroundColor,
                Stroke = Color.Gray,
                StrokeThickness = 1
            };

            Border pinEntryBox = new Border
            {
                WidthRequest = MyDevice.GetScaledSize(_boxViewWidth + _entryWidth),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight),
                BackgroundColor = _entryBackgroundColor,
                Stroke = Color.Gray,
                StrokeThickness = 1
            };

            // Skip is 566 / 2 - 155 = 128 design units wide, and sign-in is 566 / 2 + 133 = 416
            // wide. Both are a scaled 10 shorter than an entry.
            var skipLabel = new Label
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth / 2 - 155),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight) - MyDevice.GetScaledSize(10),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                BackgroundColor = MyDevice.SkipButtonColor,
                TextColor = Color.White,
                Text = "SKIP",
                FontSize = MyDevice.FontSizeMicro,
                FontAttributes = FontAttributes.Bold,
            };

            var loginLabel = new Label
            {
                WidthRequest = MyDevice.GetScaledSize(_entryWidth / 2 + 133),
                HeightRequest = MyDevice.GetScaledSize(_entryHeight) - MyDevice.GetScaledSize(10),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                BackgroundColor = MyDevice.SignInButtonColor,
                TextColor = Color.White,
                Text = "SIGN IN",
                FontSize = MyDevice.FontSizeMicro,
                FontAttributes = FontAttributes.Bold,
            };

            // Two spans: the grey prompt text in a font a scaled 3 smaller, then " Sign Up" at the
            // full small size in a second color.
            FormattedString registerString = new FormattedString();

            registerString.Spans.Add(new Span
            {
                Text = "Not registered yet? Please,",
                FontSize = MyDevice.FontSizeSmall - MyDevice.GetScaledSize(3),
                ForegroundColor = Color.FromRgb(178, 178, 178),
            });

            registerString.Spans.Add(new Span
            {
                Text = " Sign Up",
                FontSize = MyDevice.FontSizeSmall,
                ForegroundColor = Color.FromRgb(75, 50, 104),
            });

            var registerLabel = new Label
            {
                WidthRequest = MyDevice.GetScaledSize(400),
                HeightRequest = MyDevice.GetScaledSize(40),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                BackgroundColor = Color.Transparent,
                TextColor = Color.FromRgb(178, 178, 178),
                FormattedText = registerString,
                FontSize = MyDevice.FontSizeSmall - MyDevice.GetScaledSize(3),
            };

            // Font is 0.8 of the small size. Taps are handled by the recognizer that
            // RegisterEvents adds.
            forgotPassLabel = new CustomizableLabel
            {
                WidthRequest = MyDevice.GetScaledSize(400),
                HeightRequest = MyDevice.GetScaledSize(40),
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                BackgroundColor = Color.Transparent,
                TextColor = Color.FromRgb(81, 82, 85),
                Text = "Forgot Password?",
                FontSize = MyDevice.FontSizeSmall * 0.8,
                UnderlineEnabled = true,
            };

            // Sized from loginLabel here and placed at that label's top-left below, so the whole
            // label area acts as the button.
            _loginButton = new Button
            {
                WidthRequest = loginLabel.WidthRequest,
                HeightRequest = loginLabel.HeightRequest,
                BackgroundColor = Color.Transparent,
                BorderRadius = 0,
            };

            _skipButton = new Button
            {
                WidthRequest = skipLabel.WidthRequest,
                HeightRequest = skipLabel.HeightRequest,
                BackgroundColor = Color.Transparent,
                BorderRadius = 0,
            };

            _registerButton = new Button
            {
                WidthRequest = registerLabel.WidthRequest,
                HeightRequest = registerLabel.HeightRequest,
                BackgroundColor = Color.Transparent,
                BorderRadius = 0,
            };

            // Centred horizontally, with the x offset computed from the unscaled-to-scaled width
            // request.
            _mainLayout.Children.Add(_logo,
                Constraint.Constant((MyDevice.ScreenWidth - _logo.WidthRequest) / 2),
                Constraint.Constant(MyDevice.GetScaledSize(40)));

            // Both the box and the username entry take the logo's bottom plus a scaled 80 as their
            // top, so they line up vertically.
            _mainLayout.Children.Add(userNameEntryBox,
                Constraint.Constant(MyDevice.GetScaledSize(51 - _boxViewWidth)),
                Constraint.RelativeToView(_logo,
                (parent, sibling) =>
                {
                    return sibling.Bounds.Bottom + MyDevice.GetScaledSize(80);
                }));

            // Follows the username box's left edge. Its top is that box's bottom plus a scaled 25
            // minus a scaled 10.
            _mainLayout.Children.Add(pinEntryBox,
                Constraint.RelativeToView(userNameEntryBox,
            (parent, sibling) =>
            {
                return sibling.Bounds.Left;
            }),
                Constraint.RelativeToView(userNameEntryBox,
            (parent, sibling) =>
            {
                return sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap) - MyDevice.GetScaledSize(10);
            }));

            // Entry x is a scaled 51, which leaves the box's extra 23 units showing on the left.
            _mainLayout.Children.Add(_userNameEntry,
                Constraint.Constant(MyDevice.GetScaledSize(51)),
            Constraint.RelativeToView(_logo,
            (parent, sibling) =>
            {
                return sibling.Bounds.Bottom + MyDevice.GetScaledSize(80);
            }));

            // Mirrors the box constraints, but uses the username entry as the reference view.
            _mainLayout.Children.Add(_pinEntry,
            Constraint.RelativeToView(_userNameEntry,
            (parent, sibling) =>
            {
                return sibling.Bounds.Left;
            }),
                Constraint.RelativeToView(_userNameEntry,
            (parent, sibling) =>
            {
                return sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap) - MyDevice.GetScaledSize(10);
            }));

            // Starts 15 units inside the password box; in unscaled numbers that is 28 + 15 = 43.
            _mainLayout.Children.Add(skipLabel,
            Constraint.RelativeToView(pinEntryBox,
            (parent, sibling) =>
            {
                return sibling.Bounds.Left + MyDevice.GetScaledSize(15);
            }),
            Constraint.RelativeToView(pinEntryBox,
            (parent, sibling) =>
            {
                return sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap) + MyDevice.GetScaledSize(10);
            }));

            // Sits 15 units right of the skip label. In unscaled numbers it starts at 43 + 128 +
            // 15 = 186 and ends at 186 + 416 = 602, inside the box's right edge of 617.
            _mainLayout.Children.Add(loginLabel,
            Constraint.RelativeToView(skipLabel,
            (parent, sibling) =>
            {
                return sibling.Bounds.Right + MyDevice.GetScaledSize(15);
            }),
            Constraint.RelativeToView(pinEntryBox,
            (parent, sibling) =>
            {
                return sibling.Bounds.Bottom + MyDevice.GetScaledSize(_entryGap) + MyDevice.GetScaledSize(10);
            }));

            // Centred horizontally, a scaled 30 below the sign-in label.
            _mainLayout.Children.Add(registerLabel,
                Constraint.Constant((MyDevice.ScreenWidth - registerLabel.WidthRequest) / 2),
                Constraint.RelativeToView(loginLabel,
                (parent, sibling) =>
                {
                    return sibling.Bounds.Bottom + MyDevice.GetScaledSize(30);
                }));

            // Centred horizontally, a scaled 20 below the sign-up label.
            _mainLayout.Children.Add(forgotPassLabel,
                Constraint.Constant((MyDevice.ScreenWidth - forgotPassLabel.WidthRequest) / 2),
                Constraint.RelativeToView(registerLabel, (parent, sibling) =>
                {
                    return sibling.Bounds.Bottom + MyDevice.GetScaledSize(20);
                }));

            // Each button copies its label's top-left here and its size from the label's width and
            // height requests. Being added after the labels puts the buttons on top, so they
            // receive the taps.
            _mainLayout.Children.Add(_loginButton,
            Constraint.RelativeToView(loginLabel,
            (parent, sibling) =>
            {
                return sibling.Bounds.Left;
            }),
            Constraint.RelativeToView(loginLabel,
            (parent, sibling) =>
            {
                return sibling.Bounds.Top;
            }));

            _mainLayout.Children.Add(_skipButton,
            Constraint.RelativeToView(skipLabel,
            (parent, sibling) =>
            {
                return sibling.Bounds.Left;
            }),
            Constraint.RelativeToView(skipLabel,
            (parent, sibling) =>
            {
                return sibling.Bounds.Top;
            }));

            _mainLayout.Children.Add(_registerButton,
            Constraint.RelativeToView(registerLabel,
            (parent, sibling) =>
            {
                return sibling.Bounds.Left;
            }),
            Constraint.RelativeToView(registerLabel,
            (parent, sibling) =>
            {
                return sibling.Bounds.Top;
            }));
        }

        //Forgot Password Methods

        public void ForgotPass(Object sender, EventArgs e)
        {
            // Shows the prompt whose config the constructor prepared.
            OpenForgotPassPopup();
        }

        /// <summary>
        /// Must run before OpenForgotPassPopup, which shows the config built here. The prompt asks
        /// for an email-type input.
        /// </summary>
        public void InstantiateForgotPassPopup()
        {
            ForgotPassPopupConfig = new PromptConfig();
            ForgotPassPopupConfig.InputType = InputType.Email;
            ForgotPassPopupConfig.Message = "Please enter your e-mail address";
            ForgotPassPopupConfig.Title = "Password Reset";
            ForgotPassPopupConfig.OkText = "Reset";
            ForgotPassPopupConfig.Placeholder = "e-mail";
            // ForgotPassPopupReturned receives the result whenever the prompt closes, including
            // when it is cancelled.
            ForgotPassPopupConfig.OnAction += ForgotPassPopupReturned;
        }

        public void OpenForgotPassPopup()
        {
            // Keeps the returned handle so ForgotPassPopupReturned can dispose it.
            ForgotPassPopup = UserDialogs.Instance.Prompt(ForgotPassPopupConfig);
        }

        /// <summary>
        /// Does nothing on cancel or blank input. Otherwise, when online, it asks Parse to send a
        /// reset email and shows a success alert. A ParseException leads to the wrong-email alert.
        /// An ArgumentNullException leads to a restart alert followed by a LoadingPage. Any other
        /// exception leads to the connection alert.
        /// </summary>
        async void ForgotPassPopupReturned(PromptResult ret)
        {
            if (ret.Ok)
            {
                if (!String.IsNullOrWhiteSpace(ret.Value))
                {
                    if (CrossConnectivity.Current.IsConnected)
                    {
                        // Uses the root page's loading indicator, not this page's _loadingDialog.
                        // Every branch below hides it before awaiting its alert.
                        MyDevice.rootPage.ShowLoading();
                        try
                        {
                            await ParseUser.RequestPasswordResetAsync(ret.Value);
                            AlertClass alertClass = AlertModel.GetAlert(AlertType.PasswordReset_Succesfully_Alert);
                            // Hidden before the alert is awaited, because DisplayAlert completes
                            // only when the user dismisses it.
                            MyDevice.rootPage.HideLoading();
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(alertClass.Title, alertClass.Message, alertClass.OkText);

                        }
                        catch (ParseException e)
                        {
                            // Reported to App Center Crashes. The generic catch below does not
                            // report its exception.
                            Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                            MyDevice.rootPage.HideLoading();
                            AlertClass alertClass = AlertModel.GetAlert(AlertType.PasswordReset_WrongEmail_Alert);
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(alertClass.Title, alertClass.Message, alertClass.OkText);

                        }
                        catch (ArgumentNullException e)
                        {
                            Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
                            MyDevice.rootPage.HideLoading();
                            AlertClass alertClass = AlertModel.GetAlert(AlertType.Restart_App_Alert);
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(alertClass.Title, alertClass.Message, alertClass.OkText);
                            // Replaces the whole application page with LoadingPage once the alert
                            // is dismissed.
                            Xamarin.Forms.Application.Current.MainPage = new LoadingPage();
                        }
                        catch (Exception)
                        {
                            MyDevice.rootPage.HideLoading();
                            AlertClass alertClass = AlertModel.GetAlert(AlertType.Connection_Alert);
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(alertClass.Title, alertClass.Message, alertClass.OkText);
                        }

                        // Reached after the success path and after every catch branch, since none
                        // of them rethrows.
                        ForgotPassPopup.Dispose();
                    }
                    else
                    {
                        // Offline: no request is sent and the prompt handle is left as is.
                        AlertClass alertClass = AlertModel.GetAlert(AlertType.Connection_Alert);
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(alertClass.Title, alertClass.Message, alertClass.OkText);
                    }
                }
            }
        }

        //Entry Methods

        private void UserNameEntryTextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            // The per-entry handlers are thin wrappers that pass the sender as an Entry to the
            // shared methods. This keeps focus, completion and length logic in one place for both
            // fields.
            OnEntryTextChanged(sender as Xamarin.Forms.Entry);
        }

        private void PinEntryTextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            OnEntryTextChanged(sender as Xamarin.Forms.Entry);
        }

        private void UserNameEntryCompleted(System.Object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Xamarin.Forms.Entry);
        }

        private void PinEntryCompleted(System.Object sender, EventArgs e)
        {
            OnEntryCompleted(sender as Xamarin.Forms.Entry);
        }

        private void UserNameEntryFocused(System.Object sender, Xamarin.Forms.FocusEventArgs e)
        {
            OnEntryFocused(sender as Xamarin.Forms.Entry);
        }

        private void PinEntryFocused(System.Object sender, Xamarin.Forms.FocusEventArgs e)
        {
            OnEntryFocused(sender as Xamarin.Forms.Entry);
        }

        private void UserNameEntryUnfocused(System.Object sender, Xamarin.Forms.FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Xamarin.Forms.Entry);
        }

        private void PinEntryUnfocused(System.Object sender, Xamarin.Forms.FocusEventArgs e)
        {
            OnEntryUnfocused(sender as Xamarin.Forms.Entry);
        }

        //Button Events

        private void OnRegisterClicked(Object sender, EventArgs e)
        {
            // Assigns the application's main page directly instead of pushing a page, so
            // registration has no navigation stack leading back here.
            Xamarin.Forms.Application.Current.MainPage = new RegistrationStepOnePage();
        }

        private void OnSkipClicked(Object sender, EventArgs e)
        {
            // Detaches itself first, so further taps while this runs do not start it again. The
            // handler stays detached afterwards.
            _skipButton.Clicked -= OnSkipClicked;
            ShowLoading();

            // Takes the branch at the configured default index. A null entry only skips assigning
            // the branch; the remaining steps still run.
            Branch branch = BranchHelper.BranchList[ReleaseConfig.DefaultBranchIndex];

            if (branch != null)
            {
                UserClassFunctions.AddActiveBranchToUser(branch.ID);
            }

            ProductBranchInfoModel.PopulateProductBranchInfoDictionary(null);

            Cart.Initialize();

            HideLoading();

            // Unlike the branch paths in NavigateToRootPage, this path neither stops the stopwatch
            // nor sends analytics.
            MyDevice.rootPage.LoadCategoriesPage();
        }

        /// <summary>
        /// Runs only when a connection is present; otherwise it shows the connection alert.
        /// Exceptions from login or from any fetch fall through to the same three catch branches.
        /// </summary>
        private async void OnLoginClicked(Object sender, EventArgs e)
        {
            if (CrossConnectivity.Current.IsConnected)
            {
                ShowLoading();

                try
                {
                    // Both fields are trimmed before use. A false result only hides the loading
                    // dialog and stays on the page without an alert.
                    if (await MyDevice.Login(_userNameEntry.Text.Trim(), _pinEntry.Text.Trim(), true))
                    {
                        // Addresses are fetched and saved locally before navigation.
                        // NavigateToRootPage then reads them through AddressClassFunctions when
                        // the user has no active branch.
                        await AddressModel.FetchAddressesAndSaveItToLocal();

                        await ProductModel.FetchFavoriteAndCartProducts();
                        await UserStampModel.FetchUserStamps();

                        // Favorites is a comma-separated string, so "12,40" becomes the list "12",
                        // "40". Any failure while parsing or storing it is reported and ignored,
                        // so the login still completes.
                        if (ParseUser.CurrentUser.ContainsKey("Favorites"))
                        {
                            try
                            {
                                fenravio.Models.Local.FavoritiesClassFunctions.AddProductList(ParseUser.CurrentUser.Get<String>("Favorites").Split(',').ToList());
                            }
                            catch (Exception e2)
                            {
                                Microsoft.AppCenter.Crashes.Crashes.TrackError(e2);
                            }
                        }

                        // The cart layout may not exist; in that case the null-conditional call is
                        // skipped.
                        MyDevice.mCartLayout?.SetUser();

                        HideLoading();

                        // Passing true lets NavigateToRootPage read the active branch from the
                        // logged-in user.
                        NavigateToRootPage(true);
                    }
                    else
                    {
                        HideLoading();
                    }
                }
                catch (ParseException e1)
                {
                    // Any Parse error during login or the fetches is shown as the same
                    // wrong-credentials message.
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(e1);
                    HideLoading();
                    await DisplayAlert("Fail", "Your username or password is incorrect. Please try again.", "OK");
                }
                catch (ArgumentNullException)
                {
                    // Not reported to Crashes. The user is sent to a fresh LoadingPage after
                    // dismissing the alert.
                    HideLoading();
                    AlertClass alertClass = AlertModel.GetAlert(AlertType.Restart_App_Alert);
                    await DisplayAlert(alertClass.Title, alertClass.Message, alertClass.OkText);
                    Xamarin.Forms.Application.Current.MainPage = new LoadingPage();
                }
                catch (Exception e3)
                {
                    // Anything else is reported and treated as a connection problem.
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(e3);
                    HideLoading();
                    AlertClass alertClass = AlertModel.GetAlert(AlertType.Connection_Alert);
                    await DisplayAlert(alertClass.Title, alertClass.Message, alertClass.OkText);
                }
            }
            else
            {
                AlertClass alertClass = AlertModel.GetAlert(AlertType.Connection_Alert);
                await DisplayAlert(alertClass.Title, alertClass.Message, alertClass.OkText);
            }
        }

        //Entry Methods

        private void OnEntryFocused(Entry entry)
        {
            // Clears the field only when its text equals the placeholder text. The height change
            // below is undone by OnEntryUnfocused, so each focus must be paired with an unfocus to
            // keep the height stable.
            if (entry.Text == entry.Placeholder)
            {
                entry.Text = "";
            }

            _mainScrollView.HeightRequest -= MyDevice.GetScaledSize(85);
        }

        private void OnEntryCompleted(Entry entry)
        {
            // Moves focus down _entryList. Completed on the username (index 0) focuses the
            // password; on the password (index 1, the last) it only removes focus. An entry not in
            // the list gives -1, so focus moves to index 0.
            int indexOfEntry = _entryList.IndexOf(entry);

            if (indexOfEntry + 1 == _entryList.Count)
            {
                entry.Unfocus();
            }
            else
            {
                _entryList[indexOfEntry + 1].Focus();
            }
        }

        private void OnEntryUnfocused(Entry entry)
        {
            _mainScrollView.HeightRequest += MyDevice.GetScaledSize(85);
        }

        private void OnEntryTextChanged(Entry entry)
        {
            // Removing the last character reassigns Text, which raises TextChanged again. Pasted
            // text of 40 characters is therefore cut back one character at a time, always from the
            // end, until 35 remain.
            if (entry.Text.Length > _maxCharacterNumber)
            {
                entry.Text = entry.Text.Remove(entry.Text.Length - 1);
            }
        }

        private void NavigateToRootPage(bool isLoggedIn = false)
        {
                // Handlers are removed only while eventRegistered is true: RegisterEvents sets it
                // and UnregisterAllEvents clears it.
                if (eventRegistered)
                {
                    UnregisterAllEvents();
                }

                // -1 means no active branch. It stays -1 when isLoggedIn is false or when there is
                // no current Parse user.
                int activeBranchId = -1;

                if (isLoggedIn && ParseUser.CurrentUser != null)
                {
                    activeBranchId = UserClassFunctions.GetActiveBranchFromUser();
                }

                // With a branch: load branch product info, reset the cart, report the load time
                // and open the categories page.
                if (activeBranchId != -1)
                {
                    ProductBranchInfoModel.PopulateProductBranchInfoDictionary(null);
                    Cart.Initialize();

                    stopwatch.Stop();
                    SendDataToAnalytics();

                    MyDevice.rootPage.LoadCategoriesPage();
                }
                else
                {
                    // Without a branch, the next page depends on the saved addresses. A null list
                    // goes straight to EditAddressPage.
                    List<AddressClass> addressClasses = AddressClassFunctions.GetAllAddresses();

                    if (addressClasses != null)
                    {
                        // With zero or one saved address, use the active address's branch if it
                        // has one; otherwise fall through to editing an address. With two or more
                        // addresses, the user picks one on AvailableAddressPage.
                        if (addressClasses.Count <= 1)
                        {
                            AddressClass addressClass = AddressClassFunctions.GetActiveAddress();

                            if (addressClass != null)
                            {
                                if (addressClass.BranchId != null)
                                {
                                    // Stores the address's branch on the user and then follows the
                                    // same steps as the branch case above.
                                    UserClassFunctions.AddActiveBranchToUser(addressClass.BranchId.Value);

                                    ProductBranchInfoModel.PopulateProductBranchInfoDictionary(null);

                                    Cart.Initialize();

                                    stopwatch.Stop();
                                    SendDataToAnalytics();

                                    MyDevice.rootPage.LoadCategoriesPage();

                                    // Returns so that the EditAddressPage assignment below is
                                    // skipped.
                                    return;
                                }
                            }

                            // Reached when there is no active address or the active address has no
                            // branch id.
                            Xamarin.Forms.Application.Current.MainPage = new EditAddressPage(false);
                        }
                        else
                        {
                            Xamarin.Forms.Application.Current.MainPage = new fenravio.Location.AvailableAddressPage();
                        }
                    }
                    else
                    {
                        Xamarin.Forms.Application.Current.MainPage = new EditAddressPage(false);
                    }
                }
        }

        //Initialization Methods

        private void RegisterEvents()
        {
            // Every subscription here has a matching removal in UnregisterAllEvents, so the two
            // lists must be kept in step.
            _userNameEntry.Focused += UserNameEntryFocused;
            _pinEntry.Focused += PinEntryFocused;
            _userNameEntry.Unfocused += UserNameEntryUnfocused;
            _pinEntry.Unfocused += PinEntryUnfocused;

            _userNameEntry.Completed += UserNameEntryCompleted;
            _pinEntry.Completed += PinEntryCompleted;

            _userNameEntry.TextChanged += UserNameEntryTextChanged;
            _pinEntry.TextChanged += PinEntryTextChanged;
            _registerButton.Clicked += OnRegisterClicked;

            _loginButton.Clicked += OnLoginClicked;

            _skipButton.Clicked += OnSkipClicked;

            // A new recognizer is created on each call and kept in a field, so UnregisterAllEvents
            // can detach and remove that same instance.
            forgotPassTapRecognizer = new TapGestureRecognizer();
            forgotPassTapRecognizer.Tapped += ForgotPass;
            forgotPassLabel.GestureRecognizers.Add(forgotPassTapRecognizer);

            // NavigateToRootPage reads this flag to decide whether to unregister.
            eventRegistered = true;
        }

        /// <summary>
        /// Call only after RegisterEvents, and not twice in a row. This method nulls
        /// forgotPassTapRecognizer, and the next call dereferences it to remove the Tapped handler.
        /// </summary>
        public void UnregisterAllEvents()
        {
            _userNameEntry.Focused -= UserNameEntryFocused;
            _pinEntry.Focused -= PinEntryFocused;
            _userNameEntry.Unfocused -= UserNameEntryUnfocused;
            _pinEntry.Unfocused -= PinEntryUnfocused;

            _userNameEntry.Completed -= UserNameEntryCompleted;
            _pinEntry.Completed -= PinEntryCompleted;

            _userNameEntry.TextChanged -= UserNameEntryTextChanged;
            _pinEntry.TextChanged -= PinEntryTextChanged;
            _registerButton.Clicked -= OnRegisterClicked;

            _loginButton.Clicked -= OnLoginClicked;

            _skipButton.Clicked -= OnSkipClicked;

            forgotPassTapRecognizer.Tapped -= ForgotPass;
            forgotPassLabel.GestureRecognizers.Remove(forgotPassTapRecognizer);
            forgotPassTapRecognizer = null;

            // NavigateToRootPage checks this flag before it unregisters.
            eventRegistered = false;
        }

        //Navigation Methods

        protected override bool OnBackButtonPressed()
        {
            // Returning true stops the platform's default back handling. Exit runs without being
            // awaited and asks the user for confirmation.
            Exit();

            return true;
        }

        private async void Exit()
        {
            bool exitAnswer = await DisplayAlert("Quit", "Are you sure you want to quit?", "Yes", "No");

            if (exitAnswer)
            {
                // Closing the app is delegated to the platform implementation resolved through
                // DependencyService.
                DependencyService.Get<INativeMethods>().CloseApp();
            }
        }

        public void ShowLoading()
        {
            // Shows the hidden dialog created in the constructor. The same instance is reused
            // across calls.
            _loadingDialog.Show();
        }

        public void HideLoading()
        {
            _loadingDialog.Hide();
        }

        //Page Event

        protected override void OnAppearing()
        {
            // Clears both fields whenever the page appears without a signed-in Parse user; with a
            // user, the fields keep their text.
            if (ParseUser.CurrentUser == null)
            {
                _userNameEntry.Text = "";
                _pinEntry.Text = "";
            }
            base.OnAppearing();
        }

        private void SendDataToAnalytics()
        {
            // Seconds are whole numbers, because ElapsedMilliseconds / 1000 is integer division:
            // 4,700 ms becomes 4 and is sent as "4". Both the IAnalytics service and App Center
            // receive the same value.
            IAnalytics analyticsService = DependencyService.Get<IAnalytics>();

            analyticsService.LogFireBase("Loading_Time", new Dictionary<string, object>() {
                {"Seconds", (stopwatch.ElapsedMilliseconds / 1000).ToString("0") },
            });

            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Loading Time",new Dictionary<string, string> {
               { "Seconds", (stopwatch.ElapsedMilliseconds / 1000).ToString("0") },
            });
        }
    }
}
