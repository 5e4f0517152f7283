/*
 * Supplies the About screen's bindable values: fixed name, vendor and version strings, a URL that
 * is hidden and empty, and a live count of stored licenses. The count is read from Settings in the
 * constructor and again on each navigation to the page. The view-instances command uses the same
 * count to choose between opening the registered-instances page and showing a warning. Arriving
 * with a successful PIN-setup result while no tokens are stored sends the user on to registration.
 */
using System;
using PriviLia.Services;
using PriviLia.Helpers;
using Prism.Navigation;
using Prism.Commands;
using Prism.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
    public class AboutPageViewModel : ChildViewModelBase, INavigatedAware
    {
        private DelegateCommand _viewInstancesCommand;
        private string _aboutRegisteredInstancesValueText;

        public DelegateCommand ViewInstancesCommand
        {
            get { return _viewInstancesCommand; }
            set
            {
                // Reassigning the same command instance returns early, so bindings get no change
                // notification.
                if (Equals(_viewInstancesCommand, value))
                {
                    return;
                }
                _viewInstancesCommand = value;
                OnPropertyChanged(nameof(ViewInstancesCommand));
            }
        }

        /// <summary>
        /// Always false, which pairs with the null URL text below.
        /// </summary>
        public bool IsURLVisible
        {
            get
            {
                return false;
            }
        }

        public string AboutNameValueText
        {
            get
            {
                return "Harbor Gate";
            }
        }

        public string AboutVendorValueText
        {
            get
            {
                return "Northwind Labs";
            }
        }

        public string AboutVersionValueText
        {
            get
            {
                return "2.77.1";
            }
        }

        public string AboutURLValueText
        {
            get
            {
                return null;
            }
        }

        public string AboutRegisteredInstancesValueText
        {
            get
            {
                return _aboutRegisteredInstancesValueText;
            }
            set
            {
                // Ordinal comparison: setting an identical count string again, e.g. "4" after "4",
                // returns before SetProperty and raises no notification.
                if (string.Equals(_aboutRegisteredInstancesValueText, value, StringComparison.Ordinal))
                    return;
                SetProperty(ref _aboutRegisteredInstancesValueText, value);
            }
        }

        public AboutPageViewModel(INavigationService navigationService, 
            IPageDialogService dialogService,
            ICloseApp closeApp,
            IPasswordAuth passwordAuth,
            IFaceAuth faceAuth,
            IFirebaseServiceId firebaseService,
            INotificationHandler notificationHandler,
            IMessage messageService)
            : base(navigationService, dialogService, closeApp, passwordAuth, faceAuth, firebaseService, notificationHandler, messageService)
        {
            this.ViewInstancesCommand = new DelegateCommand(ViewInstances);
            // Initial count as text, e.g. two stored licenses give "2".
            AboutRegisteredInstancesValueText = Settings.AllLicenses().Count.ToString();
        }

        public  void OnNavigatedTo(NavigationParameters parameters)
        {
            // The count is re-read on every arrival so that licenses added or removed on other
            // pages are reflected.
            AboutRegisteredInstancesValueText = "   " + Settings.AllLicenses().Count.ToString();
            // ContainsKey is tested before indexing so that a missing Result key doesn't throw,
            // and the redirect happens only when zero tokens are stored.
            if (Settings.Tokens().Count == 0 && parameters.ContainsKey("Result")  && parameters["Result"].Equals("PINSetupSuccessfull"))
            {
                _navigationService.NavigateAsync("RegistrationPage");
            }
        }

        private async void ViewInstances()
        {
            // With zero licenses there is nothing to list, so a warning alert takes the place of
            // navigation.
            if (Settings.AllLicenses().Count > 0)
            {
                await _navigationService.NavigateAsync("RegisteredInstancesPage");
            }
            else
            {
                // The alert is shown on the main thread because it touches the UI.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _dialogService.DisplayAlertAsync(AppResources.WARN_TITLE, AppResources.ABOUT_NO_REGISTERED_INSTANCES_TITLE, AppResources.MSG_OK);
                });
            }
        }
    }
}
