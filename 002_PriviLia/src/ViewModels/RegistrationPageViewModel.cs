/*
 * Registers one-time-password licenses on the device, either from a server URL plus username and
 * password or from a scanned QR code. Credentials come from typing, from navigation parameters in
 * OnNavigatingTo, or from a scanned registration link handled by the nested ScannerDelegate. Those
 * routes end in Register, which checks for an https URL and non-empty credentials and then runs
 * RegisterAsync through the FastAuth SDK. A scanned otpauth link skips the server and stores a
 * TOTP license directly. RegisterOld and the ConfirmRegistration overloads do the same
 * registration by hand against an IxranixClient, reading key pairs and answering the server
 * challenge.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using FastAuthSDK;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Plugin.Multilingual;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Models;
using PriviLia.Services;
using PriviLia.Services.Util;
using PriviLia.Views;
using PriviLia.Views.Templates;
using Xamarin.Forms;
using ZXing.Mobile;
using Org.BouncyCastle.Crypto;

namespace PriviLia.ViewModels
{
    /// <summary>
    /// INavigatedAware adds OnNavigatedTo, which can open the QR reader once the page is shown,
    /// while OnNavigatingTo fills the fields beforehand.
    /// </summary>
    public class RegistrationPageViewModel : ChildViewModelBase, INavigatedAware
    {
        /// <summary>
        /// Passed to IxranixClient together with ServerURL; the SDK route in RegisterAsync uses
        /// only ServerURL.
        /// </summary>
        private const string SERVER_PATH = "/api/v1/mobile";
        private readonly IIxranixService ixranixService;
        private readonly ILoginService LoginService;
        
        /// <summary>
        /// Set when a value came from navigation parameters; a scanned registration link sets the
        /// username and password flags but not the URL one, and typing sets none of them.
        /// </summary>
        private bool _isURLProvided = false;
        private bool _isUsernameProvided = false;
        private bool _isPasswordProvided = false;
        /// <summary>
        /// Default server, kept until a navigation parameter or an accepted scanned link replaces
        /// it.
        /// </summary>
        private string _serverURL = "https://registration.example/";
        private string _username = "";
        private string _password = "";
        private bool _isLoading = false;
        private string _scanText;

        public RegistrationPageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IPasswordAuth passwordAuth, IFaceAuth faceAuth, IFirebaseServiceId firebaseService, INotificationHandler notificationHandler, IMessage messageService, IIxranixService ixranixService) : base(navigationService, dialogService, closeApp, passwordAuth, faceAuth, firebaseService, notificationHandler, messageService)
        {
            RegisterCommand   = new DelegateCommand(Register);
            QRRegisterCommand = new DelegateCommand(ScanQRCode);

            // Reads the in-progress flag from the injected parameter before the field is assigned,
            // so the page starts in the loading state while the service reports a registration in
            // progress.
            IsLoading = ixranixService.IsRegistrationInProgress;
            ScanQRText = AppResources.SCAN_QR_CODE_BUTTON;

            this.ixranixService = ixranixService;

            // Prepares keys ahead of ConfirmRegistration, which reads them through
            // Utilities.GetKeyPair and fails with a connection error if that returns null; the SDK
            // is initialized before RegisterAsync or scanning can call into it.
            Utilities.GenerateKeyPair();
            CrossFastAuthSDK.InitializeForPerformance();
        }

        public string ServerURL
        {
            get { return _serverURL; }
            set
            {
                // Ordinal comparison skips notification when the text is unchanged; otherwise the
                // computed visibility properties are re-raised because they are not stored and the
                // view cannot see them change.
                if (string.Equals(_serverURL, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _serverURL, value);
                RaisePropertyChanged(nameof(IsServerNotProvided));
                RaisePropertyChanged(nameof(IsRegisterButtonVisible));
                RaisePropertyChanged(nameof(IsQRCodeButtonVisible));
                
                OnPropertyChanged(nameof(IsEmptyServer));
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                if (string.Equals(_username, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _username, value);
                RaisePropertyChanged(nameof(IsUsernameNotProvided));
                RaisePropertyChanged(nameof(IsRegisterButtonVisible));
                RaisePropertyChanged(nameof(IsQRCodeButtonVisible));
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (string.Equals(_password, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _password, value);
                RaisePropertyChanged(nameof(IsPasswordNotProvided));
                RaisePropertyChanged(nameof(IsRegisterButtonVisible));
                RaisePropertyChanged(nameof(IsQRCodeButtonVisible));
            }
        }

        public string ScanQRText
        {
            get { return _scanText; }
            set
            {
                if (string.Equals(_scanText, value, StringComparison.Ordinal))
                    return;

                SetProperty(ref _scanText, value);
            }
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                // Besides the IsLoading notification, IsQRCodeButtonVisible is raised because it
                // depends on the loading state.
                if (_isLoading == value)
                    return;

                SetProperty(ref _isLoading, value);
                RaisePropertyChanged(nameof(IsLoading));
                RaisePropertyChanged(nameof(IsQRCodeButtonVisible));
            }
        }

        /// <summary>
        /// Visible while idle unless all three values were supplied from outside. Example: URL and
        /// username from navigation but no password gives true for the password term, so the button
        /// shows; with all three provided every term is false and it hides. Loading always hides
        /// it.
        /// </summary>
        public bool IsQRCodeButtonVisible => !IsLoading && (!_isPasswordProvided || !_isURLProvided || !_isUsernameProvided);

        public bool IsEmptyServer => _serverURL.Equals("http://");

        public bool IsServerNotProvided => (string.IsNullOrEmpty("https://registration.example/") || "https://registration.example/".Equals("https://") || "https://registration.example/".Equals("http://")) && !_isURLProvided;
        public bool IsUsernameNotProvided => !_isUsernameProvided && false;
        public bool IsPasswordNotProvided => !_isPasswordProvided && false;
        public bool IsRegisterButtonVisible => false;

        private DelegateCommand _registerCommand;
        /// <summary>
        /// Assigned once in the constructor; the setter notifies only when a different command
        /// instance is set.
        /// </summary>
        public DelegateCommand RegisterCommand
        {
            get { return _registerCommand; }
            set
            {
                if (Equals(_registerCommand, value))
                    return;

                _registerCommand = value;
                OnPropertyChanged(nameof(RegisterCommand));
            }
        }

        private DelegateCommand _qrRegisterCommand;
        public DelegateCommand QRRegisterCommand
        {
            get { return _qrRegisterCommand; }
            set
            {
                if (Equals(_qrRegisterCommand, value))
                    return;

                _qrRegisterCommand = value;
                OnPropertyChanged(nameof(QRRegisterCommand));
            }
        }

        /// <summary>
        /// Registers directly against the server: authenticate, list licenses, then confirm either
        /// the single registration offered when no licenses exist or each unconfirmed license. The
        /// network work runs inside Task.Run, so UI changes are posted back with
        /// Device.BeginInvokeOnMainThread; because the Task.Run is awaited, the isRegistering flag
        /// is cleared only after that work ends.
        /// </summary>
        private async void RegisterOld()
        {
            Xamarin.Forms.Application.Current.Properties["isRegistering"] = true;

            try
            {
                Utilities.ResetSession();

                if (ServerURL.StartsWith("https://", StringComparison.CurrentCulture) && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
                {
                    IsLoading = true;
                    await Task.Run(() =>
                    {
                        // A new client per attempt, built from the current ServerURL and the fixed
                        // mobile API path.
                        var ixranixHelper = new IxranixClient(new ServerConnectivityHelper(30), ServerURL, SERVER_PATH);
                        try
                        {
                            var authenticationResult = ixranixHelper.RegistrationAuthentication(Username, Password);
                            var licenses = ixranixHelper.GetLicenses(authenticationResult.AccessToken);
                            // Null or empty license list means the server offers one fresh
                            // registration, requested with a null serial number.
                            if (licenses == null || licenses.Count == 0)
                            {
                                var registrationData = ixranixHelper.GetRegistrationData(authenticationResult.AccessToken, null);
                                // A serial number already held in local settings is refused before
                                // anything is confirmed; after the return only the posted error
                                // dialog clears IsLoading.
                                if (Helpers.Settings.IsAlreadyRegisteredToken(registrationData.SerialNumber))
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_TOKEN_ALREADY_REGISTERED, AppResources.MSG_OK);
                                        IsLoading = false;
                                    });
                                    return;
                                }

                                ConfirmRegistration(ixranixHelper, authenticationResult, registrationData);

                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    IsLoading = false;
                                    await _dialogService.DisplayAlertAsync(AppResources.SUCCESS_TITLE, AppResources.TOKEN_REGISTERED_SUCCESFULLY_MESSAGE, AppResources.MSG_OK);
                                    await _navigationService.GoBackAsync();
                                });
                            }
                            else
                            {
                                // Deferred LINQ query: Count() in the success dialog evaluates it
                                // again, so the count covers all unconfirmed licenses, including
                                // ones whose type matched neither branch below.
                                var notRegisteredLicenses = licenses.Where(t => !t.Confirmed);
                                foreach (var license in notRegisteredLicenses)
                                {
                                    // One locally known serial stops the loop with an error;
                                    // licenses confirmed earlier in the same loop stay registered.
                                    if (Helpers.Settings.IsAlreadyRegisteredToken(license.SerialNumber))
                                    {
                                        Device.BeginInvokeOnMainThread(async () =>
                                        {
                                            await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_TOKEN_ALREADY_REGISTERED, AppResources.MSG_OK);
                                            IsLoading = false;
                                        });
                                        return;
                                    }

                                    // The type prefix picks which registration data to request;
                                    // licenses of any other type are passed over without a
                                    // message.
                                    if (license.LicenseType.StartsWith("Fast:Auth"))
                                    {
                                        var fastAuthRegistrationData = ixranixHelper.GetFastAuthMobileAsyncRegistrationData(authenticationResult.AccessToken, license.SerialNumber);
                                        ConfirmRegistration(ixranixHelper, authenticationResult, fastAuthRegistrationData);
                                    }
                                    else if (license.LicenseType.StartsWith("TOTP:Mobile"))
                                    {
                                        var totpRegistrationData = ixranixHelper.GetTOTPRegistrationData(authenticationResult.AccessToken, license.SerialNumber);
                                        ConfirmRegistration(ixranixHelper, authenticationResult, totpRegistrationData);
                                    }
                                }

                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    IsLoading = false;
                                    await _dialogService.DisplayAlertAsync(AppResources.SUCCESS_TITLE, notRegisteredLicenses.Count() == 1 ? AppResources.TOKEN_REGISTERED_SUCCESFULLY_MESSAGE : AppResources.TOKENS_REGISTERED_SUCCESFULLY_MESSAGE, AppResources.MSG_OK);
                                    await _navigationService.GoBackAsync();
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure, including the exceptions thrown by ConfirmRegistration,
                            // ends here and its message text is shown as it is.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                IsLoading = false;
                                await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, e.Message, AppResources.MSG_OK);
                            });
                        }
                    });
                }
            }
            finally
            {
                Xamarin.Forms.Application.Current.Properties["isRegistering"] = false;
            }
        }

        /// <summary>
        /// Dispatches on the license type text: a "Fast:Auth" or "Fast Auth" prefix goes to the
        /// key-based confirmation, and anything else is cast to TOTPRegistrationData, which throws
        /// InvalidCastException if the object is of another type.
        /// </summary>
        private void ConfirmRegistration(IxranixClient ixranixHelper, AuthenticationResult authenticationResult, RegistrationData registrationData)
        {
            if (registrationData.LicenseType.StartsWith("Fast:Auth") ||
                 registrationData.LicenseType.StartsWith("Fast Auth"))
            {
                ConfirmRegistration(ixranixHelper, authenticationResult, (FastAuthRegistrationData)registrationData);
            }
            else
            {
                ConfirmRegistration(ixranixHelper, authenticationResult, (TOTPRegistrationData)registrationData);
            }
        }

        private void ConfirmRegistration(IxranixClient ixranixHelper, AuthenticationResult authenticationResult, FastAuthRegistrationData registrationData)
        {
            // Blocks on the FCM token task with .Result; RegisterOld reaches this inside Task.Run,
            // off the UI thread.
            var fcmToken = (_firebaseService.GetTokenAsync(registrationData.FcmSenderId, "FCM")).Result;
            AsymmetricCipherKeyPair keyPair = Utilities.GetKeyPair();
            // Two pairs are read: the first signs the challenge and becomes the license's main
            // key, the second supplies the TS keys and the CSR.
            AsymmetricCipherKeyPair tkeyPair = Utilities.GetKeyPair();

            // Missing keys abort with the connection-failure message, which RegisterOld's catch
            // then displays.
            if(keyPair == null || tkeyPair == null)
            {
                throw new Exception(AppResources.ERROR_SERVER_CONNECTION_FAILURE);
            }

            var privateKeyRSA = ((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)keyPair.Private);
            var publicKeyRSA = ((Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)keyPair.Public);

            // The challenge is signed as UTF-8 bytes and immediately verified with the matching
            // public key, so a pair that does not match is caught before anything is sent to the
            // server.
            var (signature, _) = Utilities.Sign(Encoding.UTF8.GetBytes(registrationData.Challenge), privateKeyRSA);

            var flag = Utilities.Verify(Encoding.UTF8.GetBytes(registrationData.Challenge), publicKeyRSA, Convert.FromBase64String(signature));

            if (flag)
            {
                // Public keys are kept as base64 DER SubjectPublicKeyInfo and private keys as
                // base64 DER PKCS#8 PrivateKeyInfo; the CSR below is built from the second pair
                // parsed back from these strings.
                var publicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public).ToAsn1Object().GetDerEncoded());
                var privateKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private).ToAsn1Object().GetDerEncoded());

                var tpublicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(tkeyPair.Public).ToAsn1Object().GetDerEncoded());
                var tprivateKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(tkeyPair.Private).ToAsn1Object().GetDerEncoded());

                var registrationConfirmation = ixranixHelper.ConfirmFastAuthRegistration(authenticationResult.AccessToken,
                                                    registrationData.SerialNumber,
                                                    publicKey,
                                                    tpublicKey,
                                                    Utilities.GenerateCSR(Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(Convert.FromBase64String(tprivateKey)), Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(tpublicKey)), registrationData.SerialNumber),
                                                    fcmToken,
                                                    registrationData.Challenge,
                                                    signature
                                                    );

                // Saved only after the server call returns, storing the server's public key and
                // the access token from the confirmation alongside both key pairs.
                Helpers.Settings.RegisterLicense(new Models.FastAuthLicense(registrationData.LicenseType, registrationData.SerialNumber)
                {
                    ServerUrl = ServerURL,
                    ServerPublicKey = registrationData.PublicKey,
                    FcmToken = fcmToken,
                    FcmSenderId = registrationData.FcmSenderId,
                    PublicKey = publicKey,
                    PrivateKey = privateKey,
                    TSPublicKey = tpublicKey,
                    TSPrivateKey = tprivateKey,
                    InstanceLabel = registrationData.InstanceLabel,
                    AccessToken = registrationConfirmation.AccessToken,
                    Confirmed = true
                });
            }
            else
                throw new Exception("Couldn't verify the signature");
        }

        private void ConfirmRegistration(IxranixClient ixranixHelper, AuthenticationResult authenticationResult, TOTPRegistrationData registrationData)
        {
            // Computes the current code from the key converted from hex to base32 and sends it so
            // the server can check that the device holds the same secret; the stored license keeps
            // the base32 form.
            var oneTimePassword = TOTPManager.GenerateTOTP(TOTPManager.Hex2Base32(registrationData.Key));
            ixranixHelper.ConfirmTOTPRegistration(authenticationResult.AccessToken, registrationData.SerialNumber, oneTimePassword);
            Helpers.Settings.RegisterLicense(new Models.TOTPLicense("TOTP:Mobile", registrationData.SerialNumber, TOTPManager.Hex2Base32(registrationData.Key), registrationData.Issuer)
            {
                Confirmed = true
            });
        }
        
        /// <summary>
        /// Runs the SDK registration and copies each returned license into app settings after
        /// converting it with Utilities.Migrate. The finally block clears the loading state and the
        /// isRegistering flag and navigates back after every outcome, including no tokens,
        /// connection errors and other failures, each of which first shows its own dialog.
        /// </summary>
        private async Task RegisterAsync()
        {
            // Gives the SDK a way to fetch an FCM token for a sender id; the catch covers only
            // exceptions thrown synchronously by GetTokenAsync, and then the SDK receives null
            // instead of a task.
            Func<string, Task<string>> tokenFunc = senderID =>
            {
                try
                {
                    return _firebaseService.GetTokenAsync(senderID, "FCM");
                }
                catch (Exception ex)
                {
                    return null;
                }
            };

            try
            {
              Xamarin.Forms.Application.Current.Properties["isRegistering"] = true;

              IsLoading = true;
              var registeredLicenses = await CrossFastAuthSDK.Current.RegisterAsync(ServerURL, Username, Password, tokenFunc, false, null);

              // Zero licenses shows an error and returns, yet the finally block still runs and
              // goes back.
              if (registeredLicenses.Count == 0)
              {
                  await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_NO_TOKENS, AppResources.MSG_OK);
                  return;
              }

              foreach (var l in registeredLicenses)
              {
                  // Only the two SDK license types are stored; a returned license of any other
                  // type is skipped but still counted in the message below.
                  switch (l)
                  {
                      case FastAuthSDK.Models.FastAuthLicense fastAuth:
                          Helpers.Settings.RegisterLicense(Utilities.Migrate(fastAuth));                        
                          break;
                      case FastAuthSDK.Models.TOTPLicense totp:
                          Helpers.Settings.RegisterLicense(Utilities.Migrate(totp));                        
                          break;
                  }
              }

              // Exactly one license picks the singular message; two or more use the plural.
              await _dialogService.DisplayAlertAsync(AppResources.SUCCESS_TITLE, registeredLicenses.Count() == 1 ? AppResources.TOKEN_REGISTERED_SUCCESFULLY_MESSAGE : AppResources.TOKENS_REGISTERED_SUCCESFULLY_MESSAGE, AppResources.MSG_OK);
            }
            catch (HttpRequestException e)
            {                
                // Network failures and cancelled requests, such as an HttpClient timeout, show the
                // generic connection message instead of the exception text.
                await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_CONNECTION_FAILURE, AppResources.MSG_OK);
            }
            catch (TaskCanceledException e)
            {                
                await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_CONNECTION_FAILURE, AppResources.MSG_OK);
            }
            catch (Exception e)
            {
                await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, e.Message, AppResources.MSG_OK);
            }
            finally
            {
                IsLoading = false;
                Xamarin.Forms.Application.Current.Properties["isRegistering"] = false;
                await _navigationService.GoBackAsync();
            }
        }

        /// <summary>
        /// Shared entry point for the button, navigation parameters and scanned links. It resets
        /// the session and starts RegisterAsync without awaiting it, so it returns at once and any
        /// errors surface as dialogs inside RegisterAsync.
        /// </summary>
        private void Register()
        {
            Utilities.ResetSession();

            if (ServerURL.StartsWith("https://", StringComparison.CurrentCulture) && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
            {
                RegisterAsync();
            }
        }

        /// <summary>
        /// Opens the reader chosen in settings; if QR_READER matches neither value, no page is
        /// pushed. Both readers report through one ScannerDelegate holding this view model, so a
        /// scanned link can fill its fields.
        /// </summary>
        protected override async Task OpenScanner()
        {
            var scannerDelegate = new ScannerDelegate(_navigationService, _dialogService, this);

            if (Helpers.Settings.QR_READER.Equals(QRReaders.ZXING)) // ZXING
            {
                // Only QR codes are decoded, with TryHarder, AutoRotate and TryInverted all turned
                // off.
                var scanOptions = new MobileBarcodeScanningOptions { TryHarder = false, AutoRotate = false, TryInverted = false };
                scanOptions.PossibleFormats.Add(ZXing.BarcodeFormat.QR_CODE);

                var qrScanPage = new CustomScannerPage(scanOptions, new RegistrationQRScannerOverlayView())
                {
                    Title = AppResources.REGISTER_TITLE
                };
                qrScanPage.AutoFocus();

                CustomNavBarTemplate template = new CustomNavBarTemplate();
                qrScanPage.ControlTemplate = template;

                qrScanPage.OnScanResult += delegate (ZXing.Result result) {
                    // Scanning is turned off before the result is passed on, so the handler is not
                    // fed more results while DidScan runs.
                    qrScanPage.IsScanning = false;
                    scannerDelegate.DidScan("QR", result.Text);
                };
                // Pushed on the application's main navigation stack; DidScan then calls
                // GoBackAsync on the Prism navigation service to leave it.
                await Application.Current.MainPage.Navigation.PushAsync(qrScanPage);
            }
            else if (Helpers.Settings.QR_READER.Equals(QRReaders.SCANDIT)) // SCANDIT
            {
                var page = new ScanditScannerPage(scannerDelegate) { Title = AppResources.REGISTER_TITLE };
                await Application.Current.MainPage.Navigation.PushAsync(page);
            }
        }

        /// <summary>
        /// Checks a base64 SHA256withRSA signature over the UTF-8 bytes of data; Init(false, key)
        /// puts the signer in verify mode. A mismatch returns false, while text that is not valid
        /// base64 throws FormatException from Convert.FromBase64String.
        /// </summary>
        public bool Verify(string data, string expectedSignature, Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters key)
        {
            var signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA256withRSA");
            signer.Init(false, key);
            
            var expectedSig = Convert.FromBase64String(expectedSignature);
            var dataInBytes = Encoding.UTF8.GetBytes(data);
            
            signer.BlockUpdate(dataInBytes, 0, dataInBytes.Length);
            return signer.VerifySignature(expectedSig);
        }

        /// <summary>
        /// Fills the form from navigation parameters before the page shows and may start
        /// registration straight away; being async void, the caller does not wait for it.
        /// </summary>
        public override async void OnNavigatingTo(NavigationParameters parameters)
        {
            base.OnNavigatingTo(parameters);

            // The password is cleared unless the navigation came from "PINCodePage", so only
            // navigation from that page keeps the current password.
            if (!parameters.ContainsKey("source") || (string)parameters["source"] != "PINCodePage")
            {
                Password = "";
            }

            // Each non-null parameter overwrites its field and sets the matching provided flag
            // read by IsQRCodeButtonVisible; this method only sets flags and never clears them.
            if (parameters.ContainsKey("RegistrationURL") && parameters["RegistrationURL"] != null)
            {
                ServerURL = (string)parameters["RegistrationURL"];
                _isURLProvided = true;
            }

            if (parameters.ContainsKey("Username") && parameters["Username"] != null)
            {
                Username = (string)parameters["Username"];
                _isUsernameProvided = true;
            }

            if (parameters.ContainsKey("Password") && parameters["Password"] != null)
            {
                Password = (string)parameters["Password"];
                _isPasswordProvided = true;
            }

            if (!IsEmptyServer && !IsUsernameNotProvided && !IsPasswordNotProvided)
            {
                Register();
            }
        }

        /// <summary>
        /// The mere presence of the OpenQRCodeReader key opens the reader after the page is shown;
        /// its value is ignored.
        /// </summary>
        public void OnNavigatedTo(NavigationParameters parameters)
        {
            if (parameters.ContainsKey("OpenQRCodeReader"))
            {
                ScanQRCode();
            }
        }

        /// <summary>
        /// Receives scan results from either reader and decides between a direct TOTP link and a
        /// server registration link.
        /// </summary>
        public class ScannerDelegate : IScannerDelegate
        {
            INavigationService navigationService;
            IPageDialogService dialogService;
            RegistrationPageViewModel registrationPageViewModel;

            public ScannerDelegate(INavigationService navigationService, IPageDialogService dialogService, RegistrationPageViewModel registrationPageViewModel)
            {
                this.navigationService = navigationService;
                this.dialogService = dialogService;
                this.registrationPageViewModel = registrationPageViewModel;
            }

            /// <summary>
            /// Returns as soon as the work is posted to the main thread, so awaiting it does not
            /// wait for the dialogs or the registration.
            /// </summary>
            public async Task DidScan(string symbology, string code)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Goes back before the result is handled, so the dialogs and registration
                    // below run after the scanner page is left.
                    await navigationService.GoBackAsync();

                    try
                    {
                        // A valid otpauth link becomes a confirmed TOTP license without contacting
                        // any server: it is stored in app settings, converted with MigrateAsync
                        // and, when that returns a license, saved to SDK storage as well; the
                        // second GoBackAsync then leaves the registration page.
                        var link = OTPAuthLink.From(code);                        
                        var license = new Models.TOTPLicense("TOTP:Mobile", link.SerialNumber, link.Base32Key, link.Issuer) { Confirmed = true };                        
                        Helpers.Settings.RegisterLicense(license);
                        var l = await Utilities.MigrateAsync(license);
                        if (l != null)
                        {
                            await CrossFastAuthSDK.Current.Storage.SaveLicenseAsync(l, true);
                        }

                        await dialogService.DisplayAlertAsync(AppResources.SUCCESS_TITLE, AppResources.TOKEN_REGISTERED_SUCCESFULLY_MESSAGE, AppResources.MSG_OK);
                        await navigationService.GoBackAsync();
                    }
                    catch (InvalidOTPAuthLinkException oe)
                    {
                        // Only InvalidOTPAuthLinkException falls through to reading the code as a
                        // registration link; other exceptions from the TOTP path are not caught
                        // here.
                        try
                        {
                            var uri = new Uri(code);

                            RegistrationLink registrationLink = null;
                            // The link is read first with the longer path prefix and, if that
                            // throws InvalidLinkException, with "reg"; a failure of the second
                            // attempt, or a code that is not a URI, lands in the catch below.
                            try
                            {
                                registrationLink = RegistrationLink.From(uri, false, "melnetro/reg");
                            }
                            catch (InvalidLinkException ee)
                            {
                                registrationLink = RegistrationLink.From(uri, false, "reg");
                            }


                            // As a nested type, the delegate can set the outer view model's
                            // private provided flags; they are set only for non-empty values.
                            registrationPageViewModel.Username = registrationLink.Session;
                            registrationPageViewModel.Password = registrationLink.Code;

                            if (!string.IsNullOrEmpty(registrationPageViewModel.Username))
                                registrationPageViewModel._isUsernameProvided = true;
                            if (!string.IsNullOrEmpty(registrationPageViewModel.Password))
                                registrationPageViewModel._isPasswordProvided = true;

                            // The link's server is used only if IxranixWhiteList accepts it;
                            // otherwise ServerURL keeps its current value, such as the default
                            // server.
                            if (registrationLink.Server != null && IxranixWhiteList.IsWhiteListed(registrationLink.Server.ToString()))
                            {
                                registrationPageViewModel.ServerURL = registrationLink.Server.ToString();
                            }

                            // Mirrors the checks in OnNavigatingTo; Register then applies its own
                            // https check.
                            if (!registrationPageViewModel.IsEmptyServer && !string.IsNullOrEmpty(registrationPageViewModel.Username) && !string.IsNullOrEmpty(registrationPageViewModel.Password))
                            {
                                registrationPageViewModel.Register();
                            }
                        }
                        catch
                        {
                            // Any parse failure shows the invalid-QR dialog and goes back from the
                            // registration page.
                            await dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_INVALID_QRCODE, AppResources.MSG_OK);
                            await navigationService.GoBackAsync();
                        }
                    }
                });
            }

        }
    }
}
