/*
 * Backs the page shown when the app has no registered instance: arriving on the page shows a
 * warning and then ends the app.
 */
using System;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
    public class ErrorPageViewModel : ChildViewModelBase, INavigatedAware
    {
        private string _aboutRegisteredInstancesValueText;
        public string AboutRegisteredInstancesValueText
        {
            get => _aboutRegisteredInstancesValueText;
            set
            {
                // The ordinal comparison means only an exact, case-sensitive change raises
                // PropertyChanged.
                if (string.Equals(_aboutRegisteredInstancesValueText, value, StringComparison.Ordinal))
                {
                    return;
                }
                _aboutRegisteredInstancesValueText = value;

                RaisePropertyChanged(nameof(AboutRegisteredInstancesValueText));
            }
        }


        public ErrorPageViewModel(INavigationService navigationService, 
            IPageDialogService dialogService,
            ICloseApp closeApp,
            IPasswordAuth passwordAuth,
            IFaceAuth faceAuth,
            IFirebaseServiceId firebaseService,
            INotificationHandler notificationHandler,
            IMessage messageService) : base(navigationService, 
                dialogService,                
                closeApp,
                passwordAuth,
                faceAuth,
                firebaseService,
                notificationHandler,
                messageService)
        {
            
        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
            // The alert runs on the main thread, and Exit is called only after the user dismisses
            // it, so the warning is shown before the app closes.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await _dialogService.DisplayAlertAsync(AppResources.WARN_TITLE, AppResources.ABOUT_NO_REGISTERED_INSTANCES_TITLE, AppResources.MSG_OK);
                _closeApp.Exit();
            });
        }
    }
}
