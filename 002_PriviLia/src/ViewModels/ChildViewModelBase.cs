/*
 * Ties a page's lifetime to app-wide messages. While the view model is active it listens on
 * MessagingCenter for foreground, login, push-notification, token and error messages, and passes
 * each to Utilities helpers or navigation. When it becomes inactive or is destroyed it drops those
 * listeners. The IsActive setter raises IsActiveChanged, and each of the two handlers wired in the
 * constructor acts on only one state, so changing IsActive is what drives subscribing and
 * unsubscribing. Derived page view models get the injected services, the back command, the
 * pending-signature check on navigation, and a camera-permission gate in front of an overridable
 * scanner hook.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Prism;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
    public abstract class ChildViewModelBase : BindableBase, INavigatingAware, IDestructible, IActiveAware
    {
        protected INavigationService _navigationService;
        protected IPageDialogService _dialogService;
        protected ICloseApp _closeApp;
        protected IPasswordAuth _passwordAuth;
        protected IFaceAuth _faceAuth;
        protected IFirebaseServiceId _firebaseService;
        protected INotificationHandler _notificationHandler;
        protected IMessage _messageService;
        /// <summary>
        /// Backs IsActive. Change it only through the property, because the property raises
        /// IsActiveChanged, and that event is what adds or removes the message subscriptions.
        /// </summary>
        protected bool _isActive;

        public event EventHandler IsActiveChanged;

        /// <summary>
        /// Each read of BackCommand builds a new command. Executing it starts GoBackAsync and
        /// returns without waiting for it.
        /// </summary>
        public DelegateCommand BackCommand => new DelegateCommand(() =>
        {
            _navigationService.GoBackAsync();
        });

        public ChildViewModelBase(INavigationService navigationService, IPageDialogService dialogService,
            ICloseApp closeApp, 
            IPasswordAuth passwordAuth,
            IFaceAuth faceAuth,
            IFirebaseServiceId firebaseService,
            INotificationHandler notificationHandler,
            IMessage messageService)
        {
            // Both handlers are attached before any activation can happen. Each runs on every
            // IsActiveChanged and checks IsActive itself, so true leads to SubscribeToEvents and
            // false leads to UnsubscribeEvents.
            IsActiveChanged += HandleIsActiveTrue;
            IsActiveChanged += HandleIsActiveFalse;
            _navigationService = navigationService;
            _dialogService = dialogService;
            _closeApp = closeApp;
            _passwordAuth = passwordAuth;
            _faceAuth = faceAuth;
            _firebaseService = firebaseService;
            _notificationHandler = notificationHandler;
            _messageService = messageService;
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                // Setting the same value returns early, so IsActiveChanged fires only on a real
                // change and a repeated true does not rebuild the subscriptions.
                if (_isActive == value)
                {
                    return;
                }
                // SetProperty stores the value and then calls RaiseIsActiveChanged as its change
                // callback, so the handlers read the new IsActive when they run.
                SetProperty(ref _isActive, value, RaiseIsActiveChanged, nameof(IsActive));
            }
        }

        /// <summary>
        /// Runs when the view model becomes active: it resets the session, then registers every
        /// handler below. The subscriber key is GetType(), the runtime class, not this instance. So
        /// each Unsubscribe before a Subscribe prevents duplicate handlers on repeated activation,
        /// and it also replaces handlers left by another instance of the same class.
        /// </summary>
        public virtual void SubscribeToEvents()
        {
            Utilities.ResetSession();

            MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredForeground");
            MessagingCenter.Subscribe<Page>(GetType(), "EnteredForeground", (s) =>
            {
                // On entering the foreground, a logged-in user has notifications cleared and
                // pending signatures checked. A logged-out user is sent to Login only on iOS, with
                // null passed as its sixth argument.
                if (Utilities.isLoggedIn())
                {
                    _notificationHandler.ClearNotifications();
                    Utilities.VerifyPendingSignatureAsync(_navigationService, _closeApp, _dialogService, _messageService);
                }
                else
                {
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        Utilities.Login(_navigationService,
                                        _passwordAuth,
                                        _faceAuth,
                                        _closeApp,
                                        _dialogService,
                                        null,
                                        _messageService);
                    }
                }
            });
                       MessagingCenter.Unsubscribe<Page>(GetType(), "RequireLogin");
            MessagingCenter.Subscribe<Page>(GetType(), "RequireLogin", (s) =>
            {
                // Login is prompted only when no one is logged in and the App instance reports it
                // is running in the foreground. App.Current must be this app's App class, or the
                // cast throws.
                App app = (App)App.Current;
                if (!Utilities.isLoggedIn() && app.isRunningForeground)
                {
                    Utilities.Login(_navigationService,
                                        _passwordAuth,
                                        _faceAuth,
                                        _closeApp,
                                        _dialogService,
                                        null,
                                        _messageService);
                }
            });

            MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredBackground");
            MessagingCenter.Subscribe<Page>(GetType(), "EnteredBackground", (s) =>
            {
            });

            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(GetType(), "TokenRefreshed");
            // The dictionary payload is ignored; the token update is left entirely to
            // Utilities.HandleFCMTokenUpdate.
            MessagingCenter.Subscribe<Page, Dictionary<string, string>>(GetType(), "TokenRefreshed", (s, dict) =>
            {
                Utilities.HandleFCMTokenUpdate(_firebaseService, _messageService);
            });

            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(GetType(), "GeneralNotificationOpened");
            MessagingCenter.Subscribe<Page, Dictionary<string, string>>(GetType(), "GeneralNotificationOpened", (s, ea) =>
            {
                ((App)Application.Current).launchMethod = LaunchMethod.PUSH;
                // The payload must contain a "challenge" key, or the dictionary indexer throws
                // KeyNotFoundException. Its Base64 value becomes a one-item list, passed as
                // "challenges", which is the key GeneralNotificationsPageViewModel reads as
                // IList<NotificationChallenge>.
                var challenges = new List<FastAuthSDK.Models.NotificationChallenge> {
                    FastAuthSDK.Models.NotificationChallenge.FromBase64(ea["challenge"])
                };
                var navigationParams = new NavigationParameters
                {
                    { "challenges", challenges }
                };

                // Opens GeneralNotificationsPage with modal navigation and no animation; the
                // returned task is not awaited.
                _navigationService.NavigateAsync("GeneralNotificationsPage", navigationParams, true, false);
            });
            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(GetType(), "NotificationReceived");
            MessagingCenter.Subscribe<Page, Dictionary<string, string>>(GetType(), "NotificationReceived", (s, ea) =>
            {
                ((App)Application.Current).launchMethod = LaunchMethod.PUSH;
                // The launch method is marked PUSH even when no one is logged in, but the
                // pending-signature check runs only for a logged-in user.
                if (Utilities.isLoggedIn())
                {
                    Utilities.VerifyPendingSignatureAsync(_navigationService, _closeApp, _dialogService, _messageService);
                }
            });

            MessagingCenter.Unsubscribe<Page>(GetType(), "OnPasswordVerified");
            MessagingCenter.Subscribe<Page>(GetType(), "OnPasswordVerified", (s) =>
            {
                // After a password check, the session check starts before pending signatures are
                // fetched.
                Utilities.StartSessionCheck(_closeApp, _navigationService);
                Utilities.VerifyPendingSignatureAsync(_navigationService, _closeApp, _dialogService, _messageService);
            });

            MessagingCenter.Unsubscribe<Page>(GetType(), "OnVerifyPendingsTimeout");
            MessagingCenter.Subscribe<Page>(GetType(), "OnVerifyPendingsTimeout", (s) =>
            {
                Utilities.VerifyPendingSignatureAsync(_navigationService, _closeApp, _dialogService, _messageService);
            });

            MessagingCenter.Unsubscribe<Page>(GetType(), "Destroy");
            // A Destroy message removes all of this class's subscriptions, this one included,
            // until the next activation calls SubscribeToEvents again.
            MessagingCenter.Subscribe<Page>(GetType(), "Destroy", (s) =>
            {
                UnsubscribeEvents();
            });

            MessagingCenter.Unsubscribe<Page, string>(GetType(), "PushError");
            // Push errors arrive as a ready-made message string, which is shown as is in an error
            // alert.
            MessagingCenter.Subscribe<Page, string>(GetType(), "PushError", (sender, message) =>
            {
                _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, message, AppResources.MSG_OK);
            });
        }

        public virtual void OnNavigatedFrom(NavigationParameters parameters)
        {
            
        }

        public virtual void OnNavigatingTo(NavigationParameters parameters)
        {
            // Pending signatures are checked on arrival only when a user is logged in and the
            // caller passed a "verifyPendings" key. The key's value is never read.
            if (Utilities.isLoggedIn() && parameters.ContainsKey("verifyPendings"))
            {
                Utilities.VerifyPendingSignatureAsync(_navigationService, _closeApp, _dialogService, _messageService);
            }
        }

        public virtual void Destroy()
        {
            // Unhooking both handlers after unsubscribing stops a later IsActive change on a
            // destroyed view model from subscribing again.
            UnsubscribeEvents();
            IsActiveChanged -= HandleIsActiveTrue;
            IsActiveChanged -= HandleIsActiveFalse;
        }

        protected virtual void RaiseIsActiveChanged()
        {
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes the subscriptions made in SubscribeToEvents. Each call's generic arguments must
        /// match its Subscribe, because MessagingCenter keys subscriptions by sender and argument
        /// types as well as by message name; with a mismatch the handler stays registered.
        /// </summary>
        protected void UnsubscribeEvents()
        {
            MessagingCenter.Unsubscribe<Page>(this.GetType(), "EnteredForeground");
            MessagingCenter.Unsubscribe<Page>(this.GetType(), "RequireLogin");
            MessagingCenter.Unsubscribe<Page>(this.GetType(), "EnteredBackground");
            MessagingCenter.Unsubscribe<Page, Dictionary<string,string>>(this.GetType(), "NotificationReceived");
            MessagingCenter.Unsubscribe<Page, Dictionary<string,string>>(this.GetType(), "TokenRefreshed");
            MessagingCenter.Unsubscribe<Page, Dictionary<string,string>>(this.GetType(), "GeneralNotificationOpened");
            MessagingCenter.Unsubscribe<Page>(this.GetType(), "OnPasswordVerified");
            MessagingCenter.Unsubscribe<Page>(this.GetType(), "OnVerifyPendingsTimeout");
            MessagingCenter.Unsubscribe<Page>(this.GetType(), "Destroy");
            MessagingCenter.Unsubscribe<Page, string>(this.GetType(), "PushError");
            MessagingCenter.Unsubscribe<Page>(this.GetType(), "RequireLogin");
        }

        protected void HandleIsActiveTrue(object sender, EventArgs args)
        {
            if (!IsActive)
            {
                return;
            }

            SubscribeToEvents();
        }

        protected void HandleIsActiveFalse(object sender, EventArgs args)
        {
            if (IsActive)
            {
                return;
            }

            UnsubscribeEvents();
        }

        /// <summary>
        /// Does nothing here; a derived view model overrides it to open its scanner. ScanQRCode
        /// calls it only after the camera check passes.
        /// </summary>
        protected virtual async Task OpenScanner()
        {
            
        }

        /// <summary>
        /// This is async void, so callers cannot await it or catch its exceptions. Only Android
        /// checks camera permission; other platforms go straight to OpenScanner.
        /// </summary>
        protected async void ScanQRCode()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);

                if(status == PermissionStatus.Granted)
                {
                    await OpenScanner();
                }
                else
                {
                    // When permission is missing, it is requested on the main thread. A refusal
                    // shows a warning alert and leaves the scanner closed; a grant opens the
                    // scanner.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Camera);
                        if (results[Permission.Camera] != PermissionStatus.Granted)
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await _dialogService.DisplayAlertAsync(AppResources.WARN_TITLE, AppResources.CAMERA_PERMISSION_MESSAGE, AppResources.MSG_OK);
                            });
                        }
                        else
                        {
                            await OpenScanner();
                        }
                    });
                }
            }
            else
            {
                await OpenScanner();
            }
        }
    }
}
