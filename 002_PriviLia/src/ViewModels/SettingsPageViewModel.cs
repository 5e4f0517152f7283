/*
 * View model for the settings page. The constructor wires five commands to private handlers, and
 * each handler uses the inherited navigation service to open a page, passing parameters where
 * needed. The PIN button label is chosen once at construction, and EnableApplicationPin starts
 * false.
 */
using System;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Services;


namespace PriviLia.ViewModels
{
    public class SettingsPageViewModel : ChildViewModelBase
    {
        /// <summary>
        /// Backing field for PINButtonText; the constructor writes it directly, so the initial
        /// label raises no change notification.
        /// </summary>
        private string _pinButtonName;

        private bool _enableApplicationPin;
        public bool EnableApplicationPin
        {
            get => _enableApplicationPin;

            set
            {
                if (_enableApplicationPin == value)
                {
                    return;
                }

                SetProperty(ref _enableApplicationPin, value);
            }
        }


        #region Commands
        /// <summary>
        /// Each command property raises PropertyChanged only when a different instance is assigned.
        /// </summary>
        public DelegateCommand SetupPinCommand { get { return setupPinCommand; } set { if (Equals(setupPinCommand, value)) { return; } setupPinCommand = value; OnPropertyChanged(); } }
        private DelegateCommand setupPinCommand;

        public DelegateCommand ShowFAQCommand { get { return showFAQCommand; } set { if (Equals(showFAQCommand, value)) { return; } showFAQCommand = value; OnPropertyChanged(); } }
        private DelegateCommand showFAQCommand;

        public DelegateCommand ShowAboutCommand { get { return showAboutCommand; } set { if (Equals(showAboutCommand, value)) { return; } showAboutCommand = value; OnPropertyChanged(); } }
        private DelegateCommand showAboutCommand;

        public DelegateCommand RegisterCommand { get { return registerCommand; } set { if (Equals(registerCommand, value)) { return; } registerCommand = value; OnPropertyChanged(); } }
        private DelegateCommand registerCommand;

        public DelegateCommand ViewInstancesCommand { get { return viewInstancesCommand; } set { if (Equals(viewInstancesCommand, value)) { return; } viewInstancesCommand = value; OnPropertyChanged(); } }
        private DelegateCommand viewInstancesCommand;
        #endregion

        public string PINButtonText
        {
            get => _pinButtonName;
            set
            {
                // The comparison is ordinal, so labels that differ only by case count as a change
                // and notify.
                if (string.Equals(_pinButtonName, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetProperty(ref _pinButtonName, value, nameof(PINButtonText));
            }
        }

        public SettingsPageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IPasswordAuth passwordAuth, IFaceAuth faceAuth, IFirebaseServiceId firebaseService, INotificationHandler notificationHandler, IMessage messageService) : base(navigationService, dialogService, closeApp, passwordAuth, faceAuth, firebaseService, notificationHandler, messageService)
        {
            SetupPinCommand = new DelegateCommand(SetupPIN);
            ShowFAQCommand = new DelegateCommand(ShowFAQ);
            ShowAboutCommand = new DelegateCommand(ShowAbout);
            RegisterCommand = new DelegateCommand(RegisterToken);
            ViewInstancesCommand = new DelegateCommand(ViewInstances);

            // Reads resources in AppResources.Culture: MSG_PIN_SETUP when no PIN is stored (null
            // or empty), otherwise MSG_PIN_EDIT.
            _pinButtonName = string.IsNullOrEmpty(Helpers.Settings.ApplicationPIN) ? AppResources.ResourceManager.GetString("MSG_PIN_SETUP", AppResources.Culture) : AppResources.ResourceManager.GetString("MSG_PIN_EDIT", AppResources.Culture);

            // This writes the field, not the property, so no PropertyChanged is raised, and the
            // switch starts off whatever PIN is stored.
            _enableApplicationPin = false;
        }

        private async void SetupPIN()
        {
            // Sends purpose "Setup" and origin "settings", and the page is pushed modally with
            // animation (the two true arguments).
            var parameters = new NavigationParameters();
            parameters.Add("purpose", "Setup");
            parameters.Add("from", "settings");

            await _navigationService.NavigateAsync(nameof(Views.PINCodePage), parameters, true, true);
        }

        private async void ShowFAQ()
        {
            // FAQ, About and Registration are pushed non-modally with animation.
            await _navigationService.NavigateAsync(nameof(Views.FAQPage), null, false, true);
        }

        private async void ShowAbout()
        {
            await _navigationService.NavigateAsync(nameof(Views.AboutPage), null, false, true);
        }

        private async void RegisterToken()
        {
            var parameters = new NavigationParameters();
            // Passes OpenQRCodeReader = true to the registration page.
            parameters.Add("OpenQRCodeReader", true);

            await _navigationService.NavigateAsync(nameof(Views.RegistrationPage), parameters, false, true);
        }

        private async void ViewInstances()
        {
            // AllLicenses() is read on every tap, so the current stored list decides the outcome.
            // An empty list shows a warning alert with an OK button instead of opening
            // RegisteredInstancesPage.
            if (Helpers.Settings.AllLicenses().Count > 0)
            {
                await _navigationService.NavigateAsync(nameof(Views.RegisteredInstancesPage), null, false, true);
            }
            else
            {
                await _dialogService.DisplayAlertAsync(AppResources.WARN_TITLE, AppResources.ABOUT_NO_REGISTERED_INSTANCES_TITLE, AppResources.MSG_OK);
            }
        }
    }
}
