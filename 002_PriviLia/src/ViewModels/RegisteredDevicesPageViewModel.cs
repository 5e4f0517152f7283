/*
 * Drives the main page: it lists registered licenses and time-based one-time-password entries,
 * opens the QR scanner and tracks pending notification challenges. The constructor builds the
 * commands, subscribes to login-status and network-usage events and starts a one-second timer that
 * reloads the TOTP list from Settings. When the page becomes active, InitModel runs the PIN policy
 * check, login, first-run scanning and migration, and MessagingCenter handlers for push and
 * foreground messages are subscribed again. OnNavigatedTo refreshes the displayed state and
 * decides whether to handle an app link or open the scanner. Scanned text goes to ScannerDelegate,
 * which tries it in turn as an authentication challenge, a registration link and an OTP link.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using PriviLia.Services.Util;
using PriviLia.Views;
using PriviLia.Views.Templates;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using BarcodeFormat = ZXing.BarcodeFormat;


#endregion

namespace PriviLia.ViewModels
{
    #region

    #endregion

    /// <summary>
    /// Holds the bindable state and navigation hooks for the page; the challenge list it shows is
    /// kept in a static field, so every instance reads and writes the same list.
    /// </summary>
    public class RegisteredDevicesPageViewModel : ChildViewModelBase, INavigationAware
    {
        private DelegateCommand _registerCommand;

        private DelegateCommand _ScanCommand;

        private DelegateCommand _SettingsCommand;

        private DelegateCommand _SetupPINCommand;

        private DelegateCommand _FAQCommand;

        private DelegateCommand _registeredInstancesListCommand;

        private DelegateCommand _loginToPortalCommand;

        private DelegateCommand _viewNotificationsCommand;

        private string _viewNotificationsToolbarText;

        /// <summary>
        /// Set while ShowFAQ or ShowSettings awaits navigation, so a second tap during that wait
        /// returns without navigating again.
        /// </summary>
        private bool _isBusy;

        private readonly Uri PORTAL_URL = new Uri("https://access.portal.example/?sso=federation");

        /// <summary>
        /// Starts true, so the first OnNavigatedTo loads notifications; ViewNotifications sets it
        /// again after the notifications page is shown, so the next arrival reloads the count.
        /// </summary>
        private bool ForceNotificationRefresh = true;

        private ILoginService loginService;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each command property stores a value only when it differs from the current one, then
        /// raises PropertyChanged for itself.
        /// </summary>
        public DelegateCommand RegisterCommand
        {
            get => _registerCommand;
            set
            {
                if (Equals(_registerCommand, value)) return;
                _registerCommand = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand ScanCommand
        {
            get => _ScanCommand;
            set
            {
                if (Equals(_ScanCommand, value)) return;
                _ScanCommand = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand SettingsCommand
        {
            get => _SettingsCommand;
            set
            {
                if (Equals(_SettingsCommand, value)) return;
                _SettingsCommand = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand SetupPINCommand
        {
            get => _SetupPINCommand;
            set
            {
                if (Equals(_SetupPINCommand, value)) return;
                _SetupPINCommand = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand FAQCommand
        {
            get => _FAQCommand;
            set
            {
                if (Equals(_FAQCommand, value)) return;
                _FAQCommand = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand RegisteredInstancesListCommand
        {
            get => _registeredInstancesListCommand;
            set
            {
                if (Equals(_registeredInstancesListCommand, value)) return;
                _registeredInstancesListCommand = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand LoginToPortalCommand
        {
            get => _loginToPortalCommand;
            set
            {
                if (Equals(_loginToPortalCommand, value)) return;
                _loginToPortalCommand = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand ViewNotificationsCommand
        {
            get => _viewNotificationsCommand;
            set
            {
                if (Equals(_viewNotificationsCommand, value)) return;
                _viewNotificationsCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shows either the notifications title with the current count or the retrieval error text,
        /// depending on how LoadNotificationsAsync ends.
        /// </summary>
        public string ViewNotificationsToolbarText
        {
            get => _viewNotificationsToolbarText;
            set
            {
                if (string.Equals(_viewNotificationsToolbarText, value)) return;
                _viewNotificationsToolbarText = value;
                OnPropertyChanged();
            }
        }

        private bool isBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Filled by LoadNotificationsAsync, cleared to null on entering the foreground, and read
        /// by ViewNotifications; null and empty both keep that command from navigating.
        /// </summary>
        private static IList<NotificationChallenge> NotificationChallenges;


        private ObservableCollection<Models.TOTPLicense> _totpLicenses;
        /// <summary>
        /// The setter compares references, so the fresh collection the timer builds each second
        /// always replaces the old one and notifies bindings.
        /// </summary>
        public ObservableCollection<Models.TOTPLicense> TOTPLicenses
        {
            get => _totpLicenses;
            set
            {
                if (Equals(_totpLicenses, value)) return;
                SetProperty(ref _totpLicenses, value);
            }
        }

        public string RegisterText
        {
            get => _registerText;
            set
            {
                if (!string.Equals(_registerText, value))
                {
                    SetProperty(ref _registerText, value);
                }
            }
        }

        public string DeleteText
        {
            get => _deleteText;
            set
            {
                if (!string.Equals(_deleteText, value))
                {
                    SetProperty(ref _deleteText, value);
                }
            }
        }

        private string _registerText;

        private string _deleteText;

        /// <summary>
        /// These are plain fields, not properties, so assigning them raises no change notification.
        /// </summary>
        public string SettingsText;
        public string FAQText;

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                SetProperty(ref _isLoading, value);
            }
        }

        private bool _isLoading;

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set
            {
                if (_isLoggedIn == value) return;
                SetProperty(ref _isLoggedIn, value);
            }
        }

        private bool _isLoggedIn;

        public bool IsRegistered
        {
            get => _isRegistered;
            set
            {
                if (_isRegistered == value) return;
                SetProperty(ref _isRegistered, value);
            }
        }

        private bool _isRegistered;

        /// <summary>
        /// Always returns true, so the legend is shown whatever the license count.
        /// </summary>
        public bool IsLegendVisible
        {

            get
            {
                return true;
            }
        }



        public string ScanQRText
        {
            get => _scanText;
            set
            {
                if (string.Equals(_scanText, value)) return;
                SetProperty(ref _scanText, value);
            }
        }

        private string _scanText;

        public string Legend
        {
            get => _leyend;
            set
            {
                if (string.Equals(_leyend, value)) return;
                SetProperty(ref _leyend, value);
            }
        }

        private string _leyend;

        /// <summary>
        /// Binds each command to its handler and subscribes to the static login-status and
        /// network-usage events before setting the initial texts and flags.
        /// </summary>
        public RegisteredDevicesPageViewModel(
            INavigationService navigationService,
            IPageDialogService dialogService,
            ICloseApp closeApp,
            IPasswordAuth passwordAuth,
            IFaceAuth faceAuth,
            IFirebaseServiceId firebaseService,
            INotificationHandler notificationHandler,
            IMessage messageService,
            ILoginService loginService) : base(navigationService, dialogService, closeApp, passwordAuth, faceAuth, firebaseService, notificationHandler, messageService)
        {
            // Both handlers are attached to IsActiveChanged; HandleIsActiveTrue returns at once
            // unless the page has just become active.
            IsActiveChanged += HandleIsActiveTrue;
            IsActiveChanged += HandleIsActiveFalse;
            RegisterCommand = new DelegateCommand(RegisterToken);
            ScanCommand = new DelegateCommand(ScanQRCode);
            SettingsCommand = new DelegateCommand(ShowSettings);
            SetupPINCommand = new DelegateCommand(SetupPIN);
            FAQCommand = new DelegateCommand(ShowFAQ);

            RegisteredInstancesListCommand = new DelegateCommand(RegisteredInstancesList);
            LoginToPortalCommand = new DelegateCommand(LoginToPortal);
            ViewNotificationsCommand = new DelegateCommand(ViewNotifications);

            Utilities.OnLoggedStatusChanged += OnLoggedIn;
            ServerConnectivityHelper.OnNetworkUsageChanged += OnNetworkUsageChanged;

            RegisterText = AppResources.REGISTER_TITLE;
            DeleteText = AppResources.DELETE_BUTTON;
            SettingsText = AppResources.SETTINGS_TITLE;
            FAQText = AppResources.FAQ_TITLE;
            IsLoading = false;
            IsRegistered = false;
            ScanQRText = AppResources.SCAN_QR_CODE_BUTTON;
            // Read once here; afterwards OnLoggedIn and OnNavigatedTo keep the value current.
            IsLoggedIn = Utilities.isLoggedIn();

            // The timer runs from construction onward; its callback touches only Settings and
            // TOTPLicenses, so assigning loginService after it makes no difference to it.
            StartTimer();
            this.loginService = loginService;

        }

        /// <summary>
        /// Also raises PropertyChanged under the name "OnLoggedIn", in addition to the notification
        /// IsLoggedIn's own setter raises.
        /// </summary>
        private void OnLoggedIn(object sender, bool isLoggedIn)
        {
            IsLoggedIn = isLoggedIn;
            RaisePropertyChanged("OnLoggedIn");
        }

        private void OnNetworkUsageChanged(object sender, OnNetworkUsageChangedEventArgs args)
        {
            // Requests whose URI contains "/pending" leave IsLoading unchanged; every other
            // request start or finish sets it to args.Active.
            if (!args.Uri.ToString().Contains("/pending"))
            {
                IsLoading = args.Active;
                RaisePropertyChanged("_isLoading");
            }
        }

        private async void ShowFAQ()
        {
            if (isBusy)
                return;
            isBusy = true;
            await _navigationService.NavigateAsync("FAQPage");
            isBusy = false;
        }

        private async void SetupPIN()
        {
            // These parameters tell PINCodePage it is setting up a PIN and was opened from
            // settings; it is shown modally.
            var parameters = new NavigationParameters();
            parameters.Add("purpose", "Setup");
            parameters.Add("from", "settings");
            await _navigationService.NavigateAsync("PINCodePage", parameters, useModalNavigation: true);
        }

        private async void ShowSettings()
        {
            if (isBusy)
                return;
            isBusy = true;
            await _navigationService.NavigateAsync("SettingsPage");
            isBusy = false;
        }

        private async void ViewNotifications()
        {
            // Navigates only when at least one challenge is loaded; with none, or before the first
            // load, the command does nothing.
            if (NotificationChallenges != null && NotificationChallenges.Count > 0)
            {
                var parameters = new NavigationParameters { { "challenges", NotificationChallenges } };
                await _navigationService.NavigateAsync("GeneralNotificationsPage", parameters, useModalNavigation: true, animated: false);
                // Runs after NavigateAsync completes, so the next OnNavigatedTo reloads
                // notifications and picks up any that were handled on that page.
                ForceNotificationRefresh = true;
            }
        }

        private async void RegisterToken()
        {
            await _navigationService.NavigateAsync("RegistrationPage");
        }

        private async void RegisteredInstancesList()
        {

            // Both this and LoginToPortal require a registration; otherwise a warning alert is
            // shown on the main thread instead.
            if (Settings.IsRegistered())
            {
                await _navigationService.NavigateAsync("RegisteredInstancesPage");
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _dialogService.DisplayAlertAsync(AppResources.WARN_TITLE, AppResources.ABOUT_NO_REGISTERED_INSTANCES_TITLE, AppResources.MSG_OK);
                });
            }
        }

        private void LoginToPortal()
        {
            if (Settings.IsRegistered())
            {
                // Hands the fixed portal address to the platform, which opens it outside the app.
                Device.OpenUri(PORTAL_URL);
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _dialogService.DisplayAlertAsync(AppResources.WARN_TITLE, AppResources.ABOUT_NO_REGISTERED_INSTANCES_TITLE, AppResources.MSG_OK);
                });
            }
        }

        /// <summary>
        /// Chooses the scanner from Settings.QR_READER; if it matches neither reader, nothing is
        /// opened. Both scanners report their results through the same ScannerDelegate instance.
        /// </summary>
        protected override async Task OpenScanner()
        {
            ScannerDelegate delegado = new ScannerDelegate(_navigationService, _dialogService, _closeApp);
            if (Settings.QR_READER.Equals(QRReaders.ZXING))
            {
                var options = new ZXing.Mobile.MobileBarcodeScanningOptions();
                options.TryHarder = false; //TryHarder = true: Uses a slower but more thorough decoding technique and looks for more barcodes in an image
                options.AutoRotate = false;  //The decoding process will try to detect the QR code in every possible orientation
                options.TryInverted = false; //The decoding process will try to detect the inverted/negative image of the QR code

                //Only scan QR Codes.
                options.PossibleFormats.Add(BarcodeFormat.QR_CODE);

                View overlay;

                string title;
                // With at least one license stored, the page uses the login overlay and title;
                // with none, it shows the registration overlay and title.
                if (Settings.AllLicenses().Count > 0)
                {
                    overlay = new QRScannerOverlayView();
                    title = AppResources.LOGIN_TITLE;
                }
                else
                {
                    overlay = new RegistrationQRScannerOverlayView();
                    title = AppResources.REGISTER_TITLE;
                }
                //Instantiate the QR Code Scanner Page
                CustomScannerPage qrScanPage = new CustomScannerPage(options, overlay)
                {
                    Title = title
                };

                //Hack to enable AutoFocus
                qrScanPage.AutoFocus();

                //Custom navigation bar
                CustomNavBarTemplate customControTemplate = new CustomNavBarTemplate();
                qrScanPage.ControlTemplate = customControTemplate;

                // Turning IsScanning off before handing over the text stops further frames from
                // producing another result while DidScan pops the page.
                qrScanPage.OnScanResult += (result) =>
                {
                    qrScanPage.IsScanning = false;
                    delegado.DidScan("QR", result.Text);
                };
                await Application.Current.MainPage.Navigation.PushAsync(qrScanPage);
            }
            else if (Settings.QR_READER.Equals(QRReaders.SCANDIT))
            {
                // The Scandit page always gets the login title, whether or not any license is
                // registered.
                var ScanditPage = new ScanditScannerPage(delegado);
                ScanditPage.Title = AppResources.LOGIN_TITLE;
                await Application.Current.MainPage.Navigation.PushAsync(ScanditPage);
            }
        }

        /// <summary>
        /// State is refreshed first; then a pending app link takes priority over any request to
        /// open the scanner.
        /// </summary>
        public async void OnNavigatedTo(NavigationParameters parameters)
        {
            base.OnNavigatingTo(parameters);
            IsLoggedIn = Utilities.isLoggedIn();
            TOTPLicenses = new ObservableCollection<Models.TOTPLicense>(Settings.TOTPLicenses());
            IsRegistered = Settings.IsRegistered();
            UpdateLegend();

            // Handle App Link requests.
            // Try Token Registration
            Uri appLinkRequest = Utilities.GetAppLinkRequest();
            if (appLinkRequest != null)
            {
                // The stored link is cleared before it is handled, so a later navigation to this
                // page does not process it again.
                Utilities.setAppLinkRequest(null);
                Utilities.HandleAppLinkRequest(appLinkRequest, _navigationService);
            }
            else
            {
                // A successful PIN setup on an unregistered device goes straight to scanning, so
                // the user can register next.
                if (!Settings.IsRegistered() &&
                    parameters.ContainsKey("Result") && parameters["Result"].Equals("PINSetupSuccessfull"))
                {
                    ScanQRCode();
                }
                else
                {
                    if (parameters.ContainsKey("OpenQRCodeReader"))
                    {
                        // On iOS the scanner is opened through a main-thread dispatch instead of
                        // directly.
                        if (Device.RuntimePlatform.Equals("iOS"))
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                ScanQRCode();
                            });
                        }
                        else
                        {
                            ScanQRCode();
                        }
                    }
                }
            }
            if (ForceNotificationRefresh)
            {
                ForceNotificationRefresh = false;
                // Not awaited, so navigation finishes before the notification count is updated.
                LoadNotificationsAsync();
            }
        }

        /// <summary>
        /// Asks the SDK for all notifications (null argument), decodes each challenge from Base64
        /// and shows the count, e.g. three notifications give the title followed by "(3)".
        /// </summary>
        public async Task LoadNotificationsAsync()
        {
            try
            {
                var notifications = await CrossFastAuthSDK.Current.GetNotificationsAsync(null);
                // A single undecodable challenge throws here, so the whole list is left as it was
                // and the error text is shown instead.
                NotificationChallenges = notifications.Select(notification => NotificationChallenge.FromBase64(notification.Challenge)).ToList();
                ViewNotificationsToolbarText = $"{AppResources.NOTIFICATIONS_TITLE} ({NotificationChallenges.Count})";
            }
            catch (Exception)
            {
                // Any failure, whether in retrieval or decoding, is turned into this toolbar text;
                // the exception does not reach the caller.
                ViewNotificationsToolbarText = AppResources.ERROR_FAIL_TO_RETRIEVE_NOTIFICATIONS;
            }
        }

        /// <summary>
        /// Runs each time the page becomes active; the order is: clear notifications, PIN policy
        /// check, login when needed, then migration and FCM token update.
        /// </summary>
        public async void InitModel()
        {

            _notificationHandler.ClearNotifications();

            // Verifying PinConfiguration Is Enabled
            if (loginService.IsCustomPinEnabledAsync())
            {
                // When the custom PIN option reports enabled, an alert is shown and the app exits;
                // the return inside the lambda only leaves the lambda, while the one after it
                // keeps InitModel from logging in or migrating.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _dialogService.DisplayAlertAsync(AppResources.INTERNAL_PROTECTION_REQUIRED_TITLE,
                        AppResources.INTERNAL_PROTECTION_REQUIRED_TEXT, AppResources.MSG_OK);
                    _closeApp.Exit();
                    return;
                });
                return;
            }


            // Verify Token Logging
            if ((!Utilities.isInLogging() && !Utilities.isLoggedIn()) || Utilities.IsSessionExpired())
            {
                // An application PIN is generated only when none is stored, which is also the only
                // case where the session check is started from here.
                if (String.IsNullOrEmpty(Settings.ApplicationPIN))
                {
                    Settings.ApplicationPIN = GenerateApplicationPIN();
                    Utilities.StartSessionCheck(_closeApp, _navigationService);
                }


                // Called without awaiting; the check below runs straight after it.
                Utilities.Login(_navigationService, _passwordAuth, _faceAuth, _closeApp, _dialogService, null, _messageService);
                // Having no tokens and no TOTP licenses counts as first run: after
                // CurrentLoginAsync completes, the scanner is opened on the main thread.
                if (Settings.Tokens().Count + Settings.TOTPLicenses().Count == 0)
                {
                    await loginService.CurrentLoginAsync();

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        ScanQRCode();
                    });
                }
            }

            // Reached whether or not the login branch ran; only the custom PIN branch skips it.
            await Utilities.MigrateToSDKAsync();
            Utilities.HandleFCMTokenUpdate(_firebaseService, _messageService);
        }

        /// <summary>
        /// Produces a random nine-digit string from four bytes of a cryptographic random number
        /// generator.
        /// </summary>
        private static string GenerateApplicationPIN()
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            // The 32-bit value is reduced modulo 999999999 and zero-padded to nine digits, so
            // results run from "000000000" to "999999998"; e.g. 1000000000 gives 1, which becomes
            // "000000001".
            return (BitConverter.ToUInt32(bytes, 0) % 999999999u).ToString("D9");
        }

        protected void HandleIsActiveTrue(object sender, EventArgs args)
        {
            // IsActiveChanged fires on both activation and deactivation; this handler only acts on
            // activation.
            if (!IsActive)
                return;

            // Not awaited: InitModel's login and migration continue while the message
            // subscriptions below are set up.
            InitModel();

            base.HandleIsActiveTrue(sender, args);

            // General notification received
            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(GetType(), "GeneralNotificationReceived");
            // Each Subscribe is preceded by an Unsubscribe with the same key, so activating the
            // page several times leaves only one handler per message.
            MessagingCenter.Subscribe<Page, Dictionary<string, string>>(GetType(), "GeneralNotificationReceived", async (s, e) =>
            {
                ((App)Xamarin.Forms.Application.Current).launchMethod = LaunchMethod.PUSH;
                try
                {
                    // Reloads the challenge list and count, then vibrates for half a second; a
                    // device without vibration support is ignored.
                    LoadNotificationsAsync();

                    try
                    {
                        Vibration.Vibrate(TimeSpan.FromSeconds(.5));
                    }
                    catch (FeatureNotSupportedException)
                    {
                        // Feature not supported on device
                    }
                    catch (Exception)
                    {
                        // Other error has occurred.
                    }
                }
                catch (Exception)
                {
                }
            });

            // Entered foreground
            MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredForeground");
            MessagingCenter.Subscribe<Page>(GetType(), "EnteredForeground", async (s) =>
            {
                // Clearing the cache first means ViewNotifications does nothing until the reload
                // completes.
                NotificationChallenges = null;
                LoadNotificationsAsync();
                // When logged in, pending signatures are checked; when not logged in, login is run
                // again, but only on iOS.
                if (Utilities.isLoggedIn())
                {
                    _notificationHandler.ClearNotifications();
                    Utilities.VerifyPendingSignatureAsync(_navigationService, _closeApp, _dialogService, _messageService);
                }
                else if (Device.RuntimePlatform == Device.iOS)
                {
                    Utilities.Login(_navigationService, _passwordAuth, _faceAuth, _closeApp, _dialogService, null, _messageService);
                }
            });

            // General notification opened
            MessagingCenter.Unsubscribe<Page, Dictionary<string, string>>(GetType(), "GeneralNotificationOpened");
            MessagingCenter.Subscribe<Page, Dictionary<string, string>>(GetType(), "GeneralNotificationOpened", (s, e) =>
            {
                ((App)Xamarin.Forms.Application.Current).launchMethod = LaunchMethod.PUSH;
                var challenges = new List<NotificationChallenge>();
                // The opened push carries one Base64 challenge under the key "challenge"; only
                // that challenge is shown, not the cached list.
                challenges.Add(NotificationChallenge.FromBase64(e["challenge"]));
                var parameters = new NavigationParameters { { "challenges", challenges } };
                _navigationService.NavigateAsync("GeneralNotificationsPage", parameters, useModalNavigation: true, animated: false);
            });

        }

        private void UpdateLegend()
        {
            var mobileTokenCount = Settings.AllLicenses().Count;
            // The count comes from all licenses: 0 gives the no-licenses text, 1 gives "1" with
            // the singular label, and 3 gives "3" with the plural label.
            Legend = (mobileTokenCount > 0) ? string.Format("{0} {1}", mobileTokenCount, (mobileTokenCount == 1) ? AppResources.LEGEND_REGISTERED_LICENSE : AppResources.LEGEND_REGISTERED_LICENSES) : AppResources.LEGEND_NO_REGISTERED_LICENSES;
        }

        // Method to update OTPs every second
        private void StartTimer()
        {
            // Returning true keeps the timer repeating, so the TOTP list is rebuilt from Settings
            // every second and the displayed codes stay current.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                TOTPLicenses = new ObservableCollection<Models.TOTPLicense>(Settings.TOTPLicenses());
                return true;
            });
        }
    }

    /*
     * Posee los eventos que reaccionan a la detección del código QR. Dependiendo de lo válido del código, 
     * se realizan una serie de acciones pasándole el trabajo a otras capas
     */
    public class ScannerDelegate : IScannerDelegate
    {
        /// <summary>
        /// Supplied by the page's OpenScanner; they are used to navigate, show alerts and close the
        /// app after a scan.
        /// </summary>
        INavigationService navigationService;
        IPageDialogService dialogService;
        ICloseApp CloseApp;
        public ScannerDelegate(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp)
        {
            this.navigationService = navigationService;
            this.dialogService = dialogService;
            CloseApp = closeApp;
        }

        /// <summary>
        /// Pops the scanner page, then tries the text in order as an authentication challenge, a
        /// registration link and an OTP link; any other exception from the first stage reaches the
        /// caller.
        /// </summary>
        public async Task DidScan(string symbology, string code)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync(true);
            });
            try
            {
                // Text that is not a valid challenge throws InvalidChallengeException, which moves
                // on to the registration-link attempts.
                AuthenticationChallenge challenge = AuthenticationChallenge.FromBase64(code);
                Utilities.SignQRSessionKey(navigationService, dialogService, challenge.Base64Challenge, CloseApp);
            }
            catch (InvalidChallengeException)
            {
                RegistrationLink registrationLink = null;
                try
                {
                    try
                    {
                        // The "coopaccess/reg" path is tried first; if it is rejected, the plain
                        // "reg" path is tried.
                        registrationLink = RegistrationLink.From(new Uri(code), false, "coopaccess/reg");
                    }
                    catch (InvalidLinkException)
                    {
                        registrationLink = RegistrationLink.From(new Uri(code), false, "reg");
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavigationParameters parametros = new NavigationParameters();

                        // A registration server address is passed on only when one is present and
                        // IxranixWhiteList.IsWhiteListed accepts it; session and code are always
                        // passed.
                        if (registrationLink.Server != null && IxranixWhiteList.IsWhiteListed(registrationLink.Server.ToString()))
                        {
                            parametros.Add("RegistrationURL", registrationLink.Server.ToString());
                        }
                        parametros.Add("Username", registrationLink.Session);
                        parametros.Add("Password", registrationLink.Code);
                        this.navigationService.NavigateAsync("RegistrationPage", parametros);
                    });
                }
                catch (Exception)
                {
                    try
                    {
                        var OTPAuthLink = FastAuthSDK.Models.OTPAuthLink.From(code);
                        // The OTP link's serial number, Base32 key and issuer become a license
                        // that is marked as confirmed before it is stored.
                        var totpLicense = new Models.TOTPLicense("TOTP:Mobile", OTPAuthLink.SerialNumber, OTPAuthLink.Base32Key, OTPAuthLink.Issuer)
                        {
                            Confirmed = true
                        };
                        Settings.RegisterLicense(totpLicense);
                        // The license is first stored in Settings; the migrated copy is saved to
                        // SDK storage only when migration returns one.
                        var migrationLicense = await Utilities.MigrateAsync(totpLicense);
                        if (migrationLicense != null)
                        {
                            await CrossFastAuthSDK.Current.Storage.SaveLicenseAsync(migrationLicense, true);
                        }

                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await dialogService.DisplayAlertAsync(AppResources.SUCCESS_TITLE, AppResources.TOKEN_REGISTERED_SUCCESFULLY_MESSAGE, AppResources.MSG_OK);
                        });
                        return;
                    }
                    catch (InvalidOTPAuthLinkException)
                    {
                        // Only text that fails all three formats ends here with the invalid QR
                        // code alert.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await this.dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_INVALID_QRCODE, AppResources.MSG_OK);
                        });
                    }
                }
            }
        }
    }
}
