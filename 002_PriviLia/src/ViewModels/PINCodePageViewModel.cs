/*
 * Drives a keypad-style PIN page: each key press arrives through PINCommand as a string,
 * PINUpdated builds EnteredPIN one character at a time, and the EnteredPIN setter mirrors its
 * length onto six dot images. The page's mode comes from the "purpose" navigation parameter read
 * in OnNavigatedTo, which must run before entry so that Purpose, Title and the attempt counter are
 * set. "Auth" and "Edit" check a full entry against the stored Settings.ApplicationPIN and count
 * failures both in a field and in Settings. "Setup" and "InitialSetup" ask for the PIN twice and
 * store it when both entries match. Outcomes reach the login service and the previous page through
 * navigation parameters.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
    /// <summary>
    /// Implements Prism's navigation callbacks so the navigation service can pass in the purpose
    /// and report when the page is left; each property setter skips RaisePropertyChanged when the
    /// value is unchanged.
    /// </summary>
    public class PINCodePageViewModel : BindableBase, INavigationAware, INavigatedAware, INavigatingAware
    {
        /// <summary>
        /// Tries left in this page instance. For any non-null purpose other than Setup and
        /// InitialSetup, OnNavigatedTo replaces this value with the persisted count, and PINUpdated
        /// ignores every key once it reaches zero.
        /// </summary>
        int _attemptsLeft = Settings.APPLICATION_PIN_MAX_ATTEMPTS;

        private NavigationParameters _parameters;

        /// <summary>
        /// Characters typed so far. PINUpdated appends only up to Settings.PIN_LEN and clears the
        /// entry after a rejected entry, after the first setup entry and after a verified edit.
        /// </summary>
        private string _enteredPIN;
        /// <summary>
        /// First of the two setup entries. Null or empty means the next full entry is the first
        /// one, so resetting it to "" restarts the two-step flow.
        /// </summary>
        private string _firstPIN;

        /// <summary>
        /// Assignments must go through this private property and not the field, because the setter
        /// raises the change and repaints ImageSource1..6.
        /// </summary>
        private string EnteredPIN {
            get => _enteredPIN;
            set
            {
                // Unchanged values return early with no notification and no repaint, for example
                // assigning "" when the entry is already empty.
                if (string.Equals(_enteredPIN, value, StringComparison.Ordinal))
                    return;

                _enteredPIN = value;
                RaisePropertyChanged(nameof(EnteredPIN));

                // A length of n fills the first n dots and empties the rest; for example "123"
                // fills dots 1 to 3 and empties 4 to 6. Lengths above six match no branch and
                // leave the dots as they were.
                if (_enteredPIN.Length == 0)
                {
                    ImageSource1 = _circle;
                    ImageSource2 = _circle;
                    ImageSource3 = _circle;
                    ImageSource4 = _circle;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 1)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circle;
                    ImageSource3 = _circle;
                    ImageSource4 = _circle;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 2)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circle;
                    ImageSource4 = _circle;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 3)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circleFilled;
                    ImageSource4 = _circle;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 4)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circleFilled;
                    ImageSource4 = _circleFilled;
                    ImageSource5 = _circle;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 5)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circleFilled;
                    ImageSource4 = _circleFilled;
                    ImageSource5 = _circleFilled;
                    ImageSource6 = _circle;
                }
                else if (_enteredPIN.Length == 6)
                {
                    ImageSource1 = _circleFilled;
                    ImageSource2 = _circleFilled;
                    ImageSource3 = _circleFilled;
                    ImageSource4 = _circleFilled;
                    ImageSource5 = _circleFilled;
                    ImageSource6 = _circleFilled;
                }
            }
        }

        /// <summary>
        /// Mode set by OnNavigatedTo and compared by PINUpdated with "Auth", "Setup",
        /// "InitialSetup" and "Edit". A verified "Edit" entry changes it to "Setup".
        /// </summary>
        string Purpose;
        /// <summary>
        /// Set only when the "from" parameter is non-empty, so a later navigation without that
        /// parameter keeps the previous value.
        /// </summary>
        string NavigatedFrom;

        private string _title;
        /// <summary>
        /// Prompt text for the current step; PINUpdated also overwrites it with the
        /// remaining-attempts or lockout message after a wrong PIN.
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal))
                    return;
                _title = value;
                RaisePropertyChanged(nameof(Title));
            }
        }


        /// <summary>
        /// One image per dot position, each holding either _circle or _circleFilled.
        /// </summary>
        private ImageSource _imageSource1;
        private ImageSource _imageSource2;
        private ImageSource _imageSource3;
        private ImageSource _imageSource4;
        private ImageSource _imageSource5;
        private ImageSource _imageSource6;
        /// <summary>
        /// Empty and filled dot images, loaded once in the constructor and assigned as the same
        /// objects each time, so the Equals check in each setter skips assignments that leave a dot
        /// as it is.
        /// </summary>
        private ImageSource _circle;
        private ImageSource _circleFilled;
        public ImageSource ImageSource1
        {
            get => _imageSource1;
            set
            {
                if (Equals(_imageSource1, value))
                    return;
                _imageSource1 = value;

                RaisePropertyChanged(nameof(ImageSource1));
            }
        }
        public ImageSource ImageSource2
        {
            get => _imageSource2;
            set
            {
                if (Equals(_imageSource2, value))
                    return;
                _imageSource2 = value;

                RaisePropertyChanged(nameof(ImageSource2));
            }
        }
        public ImageSource ImageSource3
        {
            get => _imageSource3;
            set
            {
                if (Equals(_imageSource3, value))
                    return;
                _imageSource3 = value;

                RaisePropertyChanged(nameof(ImageSource3));
            }
        }
        public ImageSource ImageSource4
        {
            get => _imageSource4;
            set
            {
                if (Equals(_imageSource4, value))
                    return;
                _imageSource4 = value;

                RaisePropertyChanged(nameof(ImageSource4));
            }
        }
        public ImageSource ImageSource5
        {
            get => _imageSource5;
            set
            {
                if (Equals(_imageSource5, value))
                    return;
                _imageSource5 = value;

                RaisePropertyChanged(nameof(ImageSource5));
            }
        }
        public ImageSource ImageSource6
        {
            get => _imageSource6;
            set
            {
                if (Equals(_imageSource6, value))
                    return;
                _imageSource6 = value;

                RaisePropertyChanged(nameof(ImageSource6));
            }
        }

        private DelegateCommand<string> _PINCommand;
        /// <summary>
        /// Runs PINUpdated with its parameter: "DEL" removes the last character, and any other
        /// string is appended.
        /// </summary>
        public DelegateCommand<string> PINCommand
        {
            get => _PINCommand;
            set
            {
                if (Equals(_PINCommand, value))
                    return;
                _PINCommand = value;

                RaisePropertyChanged(nameof(PINCommand));
            }
        }

        

        /// <summary>
        /// Both always return false, so dots 5 and 6 report hidden whatever the PIN length.
        /// </summary>
        public bool IsDotVisible5 { get => false; }
        public bool IsDotVisible6 { get => false; }

        private readonly INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly ICloseApp _closeAppService;
        private readonly IMessage _messageService;
        private readonly ILoginService _loginService;

        public PINCodePageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeAppService, IMessage messageService, ILoginService loginService)
        {
            _navigationService = navigationService;
            _dialogService = dialogService;
            _closeAppService = closeAppService;
            _messageService = messageService;
            _loginService = loginService;
            // Runs before the dot images are loaded, so the repaint it triggers assigns nulls that
            // the setters skip. The explicit assignments below then show the empty dots.
            EnteredPIN = "";
            _circle = ImageSource.FromFile("img_circle.png");
            _circleFilled = ImageSource.FromFile("img_circle_filled.png");
            ImageSource1 = _circle;
            ImageSource2 = _circle;
            ImageSource3 = _circle;
            ImageSource4 = _circle;
            ImageSource5 = _circle;
            ImageSource6 = _circle;

            // Without this command, key presses would never reach PINUpdated.
            PINCommand = new DelegateCommand<string>(PINUpdated);
        }

        /// <summary>
        /// Handles one key press. It is async void, so callers cannot await it, and the awaited
        /// alert and navigation in the setup branch finish after the command returns. A full entry
        /// is evaluated only when an append makes the length equal Settings.PIN_LEN.
        /// </summary>
        async void PINUpdated(string value)
        {
            // After lockout every key is ignored, including "DEL".
            if (_attemptsLeft > 0)
            {
                if (value == "DEL")
                {
                    // Deleting from an empty entry does nothing.
                    if (EnteredPIN.Length > 0)
                    {
                        EnteredPIN = EnteredPIN.Remove(EnteredPIN.Length - 1);
                    }
                }
                else if (EnteredPIN.Length < Settings.PIN_LEN)
                {
                    // Digits beyond Settings.PIN_LEN are dropped by the length check. An entry
                    // that stays full, such as after a successful authentication, ignores further
                    // digits, while "DEL" can still shorten it.
                    EnteredPIN = EnteredPIN + value;

                    if (EnteredPIN.Length == Settings.PIN_LEN)
                    {
                        if (Purpose == "Auth")
                        {
                            // ValidatePassword receives the typed PIN and the stored
                            // Settings.ApplicationPIN value.
                            bool isPasswordValidated = PasswordHash.ValidatePassword(EnteredPIN, Settings.ApplicationPIN);


                            if (isPasswordValidated)
                            {
                                // On success, the work is queued on the main thread: the counter
                                // goes back to the maximum in both the field and Settings, a
                                // session check starts, the login service is told Authenticated,
                                // and the page goes back.
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    _attemptsLeft = Settings.APPLICATION_PIN_MAX_ATTEMPTS;
                                    Settings.ApplicationPINAttemptsLeft = _attemptsLeft;

                                    Utilities.StartSessionCheck(_closeAppService, _navigationService);

                                    _loginService.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.Authenticated);
                                    await _navigationService.GoBackAsync();
                                });
                            }
                            else
                            {
                                // Each wrong PIN lowers the count both in the field and in
                                // Settings, so reopening the page does not reset it. For example,
                                // with a maximum of 3, the first wrong entry shows the wrong-PIN
                                // text with 2 and the second with 1; the third shows the lockout
                                // text and reports Locked.
                                _attemptsLeft--;
                                Settings.ApplicationPINAttemptsLeft = _attemptsLeft;
                                EnteredPIN = "";
                                if (_attemptsLeft > 0)
                                {
                                    Title = $"{AppResources.ERROR_WRONG_PIN} {_attemptsLeft}";
                                }
                                else
                                {
                                    Title = $"{AppResources.ERROR_EXCEEDED_MAXIMUM_ATTEMPTS}";
                                    _loginService.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.Locked);
                                }                                
                            }
                        }
                        else if (Purpose == "Setup" || Purpose == "InitialSetup")
                        {
                            // A null or empty _firstPIN marks this as the first of the two
                            // entries.
                            if(string.IsNullOrEmpty(_firstPIN))
                            { 
                                // Only the first entry is checked by isValid; the confirmation is
                                // just compared with _firstPIN.
                                if(isValid(EnteredPIN) == false)
                                {
                                    EnteredPIN = "";
                                    // This alert and the mismatch alert are queued on the main
                                    // thread and not awaited, so the keypad is already cleared
                                    // when they appear.
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_PIN_TRIVIAL, AppResources.MSG_OK);
                                    });
                                }
                                else
                                { 
                                    // Keeps the first entry and clears the keypad so the same dots
                                    // can collect the confirmation.
                                    _firstPIN = EnteredPIN;
                                    EnteredPIN = "";
                                    Title = AppResources.MSG_CONFIRM_PIN;
                                }
                            }
                            else if(_firstPIN == EnteredPIN)
                            {
                                // Both entries matched. The PIN and a full attempt count are
                                // written to Settings, and the user is marked logged in with
                                // session checking started before the success alert.
                                Settings.ApplicationPIN = EnteredPIN;
                                Settings.ApplicationPINAttemptsLeft = Settings.APPLICATION_PIN_MAX_ATTEMPTS;

                                Utilities.setLoggedIn(true);
                                Utilities.StartSessionCheck(_closeAppService, _navigationService);

                                // Awaited, so no navigation happens until the alert is dismissed.
                                await _dialogService.DisplayAlertAsync(AppResources.PIN_SET_SUCCESS_TITLE, AppResources.MSG_PIN_SET_SUCCESS, AppResources.MSG_OK);

                                NavigationParameters navigationParameters = new NavigationParameters();

                                // A pending app link takes priority over the InitialSetup branch.
                                // A path that starts with "link/" once leading and trailing
                                // slashes are trimmed, such as "/link/abc", rebuilds the stack to
                                // the registration page through an absolute URI. Any other link
                                // goes back with Result "PINSetupSuccessfull".
                                Uri appLink = Utilities.GetAppLinkRequest();
                                if (appLink != null)
                                {
                                    if (appLink.PathAndQuery.Trim('/').StartsWith("link/", StringComparison.CurrentCulture))
                                    {
                                        await _navigationService.NavigateAsync("/NavigationPage/RegisteredDevicesPage/RegistrationPage");
                                    }
                                    else
                                    {
                                        navigationParameters.Add("Result", "PINSetupSuccessfull");
                                        await _navigationService.GoBackAsync(navigationParameters);
                                    }
                                }
                                else if(Purpose == "InitialSetup")
                                {
                                    // Initial setup without a link goes back with OpenQRCodeReader
                                    // set to true instead of a Result.
                                    NavigationParameters param = new NavigationParameters();
                                    param.Add("OpenQRCodeReader", true);
                                    await _navigationService.GoBackAsync(param);
                                }
                                else
                                {
                                    navigationParameters.Add("Result", "PINSetupSuccessfull");
                                    await _navigationService.GoBackAsync(navigationParameters);
                                }
                            }
                            else
                            {
                                // A mismatch restarts the whole two-step flow, discarding the
                                // first entry as well as the confirmation.
                                _firstPIN = "";
                                EnteredPIN = "";
                                Title = AppResources.MSG_PIN_DESIRED;
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await _dialogService.DisplayAlertAsync(AppResources.ERROR_TITLE, AppResources.ERROR_PIN_DIFFERENT, AppResources.MSG_OK);
                                });
                            }
                        }
                        else if (Purpose == "Edit")
                        {
                            // Edit first verifies the current PIN, using the same attempt counter
                            // as authentication.
                            bool isPasswordValidated = PasswordHash.ValidatePassword(EnteredPIN, Settings.ApplicationPIN);
                            if (isPasswordValidated)
                            {
                                _attemptsLeft = Settings.APPLICATION_PIN_MAX_ATTEMPTS;
                                Settings.ApplicationPINAttemptsLeft = _attemptsLeft;
                                // Switching Purpose to "Setup" makes the next full entry on this
                                // page count as the first setup entry while _firstPIN is empty.
                                Purpose = "Setup";
                                Title = AppResources.MSG_PIN_DESIRED;
                                EnteredPIN = "";
                            }
                            else
                            {
                                // Counts failures the same way as authentication, but reaching
                                // zero here only sets the lockout title; the login service is not
                                // called.
                                _attemptsLeft--;
                                Settings.ApplicationPINAttemptsLeft = _attemptsLeft;
                                EnteredPIN = "";
                                if (_attemptsLeft > 0)
                                {
                                    Title = $"{AppResources.ERROR_WRONG_PIN} {_attemptsLeft}";
                                }
                                else
                                {
                                    Title = AppResources.ERROR_EXCEEDED_MAXIMUM_ATTEMPTS;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every departure from the page reports NotAuthenticated to the login service, whatever
        /// the outcome of entry.
        /// </summary>
        public void OnNavigatedFrom(NavigationParameters parameters)
        {
            _loginService.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.NotAuthenticated);
        }

        /// <summary>
        /// Reads the mode each time the page is shown. If "purpose" is null, the method returns
        /// before anything else, so Title, Purpose and the attempt count keep their earlier values.
        /// </summary>
        public void OnNavigatedTo(NavigationParameters parameters)
        {
            _parameters = parameters;

            // The cast throws if the parameter holds something other than a string.
            string purpose = ((string)parameters["purpose"]);
            if (purpose == null)
            {
                return;
            }
            if (purpose == "Auth")
            {
                Title = AppResources.MSG_PIN_AUTH;
            }
            else if (purpose == "Setup" || purpose == "InitialSetup")
            {
                Title = AppResources.MSG_PIN_DESIRED;
            }
            else if (purpose == "Edit")
            {
                Title = AppResources.MSG_PIN_ENTER;
            }

            string from = ((string)parameters["from"]);
            if (!string.IsNullOrEmpty(from))
            {
                NavigatedFrom = from;
            }

            Purpose = purpose;

            // Setup modes start with the full count and return before key generation. Other modes
            // load the persisted count, so a lockout still holds when the page is reopened.
            if (purpose == "Setup" || purpose == "InitialSetup")
            {
                _attemptsLeft = Settings.APPLICATION_PIN_MAX_ATTEMPTS;
                return;
            }
            else
            {
                _attemptsLeft = Settings.ApplicationPINAttemptsLeft;
                // A stored count of zero shows the lockout text at once and reports Locked, after
                // which PINUpdated ignores every key.
                if(_attemptsLeft == 0)
                {
                    Title = AppResources.ERROR_EXCEEDED_MAXIMUM_ATTEMPTS;
                    _loginService.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.Locked);
                }
            }

            // Key pair generation runs here as well as in OnNavigatingTo, so non-setup visits call
            // it twice.
            Utilities.GenerateKeyPair();           
        }

        /// <summary>
        /// Prism calls this before OnNavigatedTo on each navigation to the page, and it generates a
        /// key pair whatever the purpose.
        /// </summary>
        public void OnNavigatingTo(NavigationParameters parameters)
        {
            Utilities.GenerateKeyPair();
        }

        #region HELPERS

        /// <summary>
        /// Rejects PINs whose characters are all the same, or that step up by one or down by one at
        /// every position, with 9 wrapping to 0. Each check looks for a single adjacent pair that
        /// breaks its pattern; a PIN of length zero or one has no pairs and is rejected.
        /// </summary>
        private static bool isValid(string pin)
        {
            // Set to true when a pair breaks the current pattern, and reset before the next check.
            bool isOK = false;

            // Check to confirm all 4 digits are not the same
            for (int i = 0; i < pin.Length - 1; i++)
            {
                if (pin[i] != pin[i + 1])
                {
                    isOK = true;
                    break;
                }
            }

            if (isOK == false)
            {
                return false;
            }
            else
            {
                isOK = false;
            }
            // Check to confirm all 4 digits are not ascending
            for (int i = 0; i < pin.Length - 1; i++)
            {
                // Subtracting 48 turns '0'..'9' into 0..9, and % 10 makes 9 step up to 0. For
                // example, "890123" fits at every pair and is rejected, while "112233" breaks the
                // pattern at its first pair, since 1 plus 1 is 2, not 1.
                if ((((pin[i] - 48) + 1) % 10) != (pin[i + 1] - 48))
                {
                    isOK = true;
                    break;
                }
            }

            if (isOK == false)
            {
                return false;
            }
            else
            {
                isOK = false;
            }

            // Check to confirm all 4 digits are not descending
            for (int i = 0; i < pin.Length - 1; i++)
            {
                // Mirror of the ascending test with the pair reversed. For example, "654321" and
                // "109876" are rejected because each next digit plus one, mod 10, equals the digit
                // before it.
                if ((((pin[i + 1] - 48) + 1) % 10) != (pin[i] - 48))
                {
                    isOK = true;
                    break;
                }
            }
            if (isOK == false)
            {
                return false;
            }

            // Reached only when all three patterns were broken, for example by "112233".
            return true;
        }

        #endregion
    }

}
