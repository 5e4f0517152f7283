/*
 * Shows the licenses saved in local settings and lets the user delete one or reset its FCM token,
 * each only after a confirmation dialog. Tokens is filled from Settings.AllLicenses() when the
 * view model is built and is rebuilt the same way after a deletion, so the list mirrors settings
 * rather than tracking single removals. A reset does not touch the list.
 */
using System;
using System.Collections.ObjectModel;
using FastAuthSDK;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Models;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
    public class RegisteredInstancesPageViewModel : ChildViewModelBase
    {
        public RegisteredInstancesPageViewModel(INavigationService navigationService, IPageDialogService dialogService, ICloseApp closeApp, IPasswordAuth passwordAuth, IFaceAuth faceAuth, IFirebaseServiceId firebaseService, INotificationHandler notificationHandler, IMessage messageService) : base(navigationService, dialogService, closeApp, passwordAuth, faceAuth, firebaseService, notificationHandler, messageService)
        {
            DeleteText = AppResources.DELETE_BUTTON;
            Tokens     = new ObservableCollection<License>(Settings.AllLicenses());
        }

        private DelegateCommand<License> _tokenSelectedCommand;
        /// <summary>
        /// Created on first access and cached, so every binding reuses one command; the bound
        /// License arrives as the command parameter.
        /// </summary>
        public DelegateCommand<License> TokenSelectedCommand => _tokenSelectedCommand ?? (_tokenSelectedCommand = new DelegateCommand<License>(TokenSelected));

        private DelegateCommand<License> _resetCommand;
        public DelegateCommand<License> ResetCommand => _resetCommand ?? (_resetCommand = new DelegateCommand<License>(Reset));

        private string _deleteText;
        public string DeleteText
        {
            get { return _deleteText; }
            set
            {
                if (string.Equals(_deleteText, value, StringComparison.Ordinal))
                    return;
                 SetProperty(ref _deleteText, value);
            }
        }

        private ObservableCollection<License> _tokens;
        public ObservableCollection<License> Tokens
        {
            get { return _tokens; }
            set
            {
                // ObservableCollection does not override Equals, so this is a reference check: a
                // freshly built collection holding the same items still replaces the old one and
                // notifies the view.
                if (Equals(_tokens, value))
                    return;
                 SetProperty(ref _tokens, value);
            }
        }

        /// <summary>
        /// Deletes only if the user confirms; cancelling returns without touching settings or SDK
        /// storage.
        /// </summary>
        private async void TokenSelected(License token)
        {
            var res = await _dialogService.DisplayAlertAsync(AppResources.DELETE_TOKEN_CONFIRMATION, token.SerialNumber, AppResources.DELETE_BUTTON, AppResources.CANCEL_BUTTON);
            if (res)
            {
                // The license leaves app settings first and SDK storage second, both keyed by
                // serial number; if the SDK delete throws, settings no longer hold the license and
                // the list below is not rebuilt.
                Settings.RemoveToken(_firebaseService, token.SerialNumber, true, token);
                await CrossFastAuthSDK.Current.Storage.DeleteLicenseAsync(token.SerialNumber);
                Tokens     = new ObservableCollection<License>(Settings.AllLicenses());
            }
        }

        private async void Reset(License token)
        {
            var res = await _dialogService.DisplayAlertAsync(AppResources.FCM_TOKEN_RESET_CONFIRMATION, token.SerialNumber, AppResources.ACCEPT_BUTTON, AppResources.CANCEL_BUTTON);
            if (res)
            {
                await Utilities.ClearFCMTokenAsync(token.SerialNumber, _firebaseService, _messageService);
            }
        }
    }
}
