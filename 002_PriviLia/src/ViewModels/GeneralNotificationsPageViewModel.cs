/*
 * Walks the user through one or more signature challenges from push notifications, one at a time.
 * OnNavigatedTo takes the list passed as "challenges" and shows the first one. Each action runs
 * through Sign, which shows the next challenge on success or goes back once the last one is
 * handled. The Utilities signing flag is set while the page is shown and cleared on leaving, and
 * the session is reset on arrival. A failure keeps the same challenge on screen and reports the
 * error in an alert.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using FastAuthSDK.Exceptions;
using FastAuthSDK.Models;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Helpers;
using PriviLia.Services;
using Xamarin.Forms;

namespace PriviLia.ViewModels
{
    public partial class GeneralNotificationsPageViewModel : ChildViewModelBase, INavigationAware, INavigatedAware, INavigatingAware
    {
        /// <summary>
        /// Challenges holds the list received on navigation, and Index is the position of the
        /// challenge on screen. Index advances only after an action on that challenge succeeds.
        /// </summary>
        private IList<NotificationChallenge> Challenges;
        private int Index;
        /// <summary>
        /// Passed through CallAction to every challenge action as its bool? argument.
        /// </summary>
        private bool AllowAnyHTTPSCertificate = false;
        private string _title;
        private string _body;
        /// <summary>
        /// The button labels start from the accept and revoke resource texts.
        /// </summary>
        private string _buttonSignLabel = PriviLia.AppResources.ACCEPT_BUTTON;
        private string _buttonRejectLabel = PriviLia.AppResources.REVOKE_BUTTON;
        private bool _isLoading;
        private DelegateCommand _acceptCommand;
        private DelegateCommand _rejectCommand;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		
		public string Title
        {
            get { return _title; }
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal))
                {
                    return;
                }

                _title = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(Title)));
            }
        }

        public string Body
        {
            get { return _body; }
            set
            {
                if (string.Equals(_body, value, StringComparison.Ordinal))
                {
                    return;
                }

                _body = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(Body)));
            }
        }

        public string ButtonSignLabel
        {
            get { return _buttonSignLabel; }
            set
            {
                if (string.Equals(_buttonSignLabel, value, StringComparison.Ordinal))
                {
                    return;
                }

                _buttonSignLabel = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(ButtonSignLabel)));
            }
        }

        public string ButtonRejectLabel
        {
            get { return _buttonRejectLabel; }
            set
            {
                if (string.Equals(_buttonRejectLabel, value, StringComparison.Ordinal))
                {
                    return;
                }

                _buttonRejectLabel = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(ButtonRejectLabel)));
            }
        }

        /// <summary>
        /// True while Sign waits on an action; Sign's finally block resets it whether the action
        /// succeeds or fails.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (_isLoading == value)
                {
                    return;
                }

                _isLoading = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsLoading)));
            }
        }

        public DelegateCommand AcceptCommand
        {
            get { return _acceptCommand; }
            set
            {
                if (Object.Equals(_acceptCommand, value))
                {
                    return;
                }

                _acceptCommand = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(AcceptCommand)));
            }
        }

        public DelegateCommand RejectCommand
        {
            get { return _rejectCommand; }
            set
            {
                if (Object.Equals(_rejectCommand, value))
                {
                    return;
                }

                _rejectCommand = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(RejectCommand)));
            }
        }

        public GeneralNotificationsPageViewModel(INavigationService navigationService,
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
            // Both commands are created once here; their setters raise PropertyChanged only when a
            // different instance is assigned.
            AcceptCommand = new DelegateCommand(Accept);
            RejectCommand = new DelegateCommand(Reject);
        }

        /// <summary>
        /// The command returns at once and the work is queued on the UI thread, so property
        /// changes and navigation inside Sign happen there, and an exception escaping AcceptAsync
        /// surfaces on that thread.
        /// </summary>
        private void Accept()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await AcceptAsync();
            });
        }

        /// <summary>
        /// Queued on the UI thread in the same way as Accept, but runs RejectAsync.
        /// </summary>
        private void Reject()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await RejectAsync();                
            });
        }

        /// <summary>
        /// Only the title and body from the challenge's Data are shown, so Data must not be null.
        /// </summary>
        private void ShowNotification(NotificationChallenge challenge)
        {
            Title = challenge.Data.Title;
            Body = challenge.Data.Body;
        }

        /// <summary>
        /// Example with three challenges: after the first succeeds, Index goes from 0 to 1 and the
        /// second is shown. After the third succeeds, Index is 3, equal to Count, so the page goes
        /// back. If the action throws, Index is not advanced and the same challenge stays on
        /// screen.
        /// </summary>
        private async Task Sign(Func<NotificationChallenge, bool?, string, Task> action, NotificationChallenge challenge)
        {
            try
            {
                IsLoading = true;
                await CallAction(action, challenge);
                Index++;
                if (Index < Challenges.Count)
                {
                    ShowNotification(Challenges[Index]);
                }
                else
                {
                    await _navigationService.GoBackAsync();
                }
            }
            catch (IxranixException ex)
            {
                // The message of a IxranixException is shown as is; any other exception shows a
                // generic connection error.
                Device.BeginInvokeOnMainThread(() =>
                {
                    _dialogService.DisplayAlertAsync(PriviLia.AppResources.ERROR_TITLE, ex.Message, PriviLia.AppResources.MSG_OK);
                });
            }
            catch (Exception ex)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    _dialogService.DisplayAlertAsync(PriviLia.AppResources.ERROR_TITLE, 
                    PriviLia.AppResources.ERROR_SERVER_CONNECTION_FAILURE, PriviLia.AppResources.MSG_OK);
                });
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Calls the action with the challenge, the certificate flag and a null string, and returns
        /// true once it completes. An InvalidCertificateException is rethrown to the caller, like
        /// any other exception.
        /// </summary>
        private async Task<bool> CallAction(Func<NotificationChallenge, bool?, string, Task> action, NotificationChallenge challenge)
        {
            try
            {
                await action(challenge, AllowAnyHTTPSCertificate, null);
                return true;
            }
            catch (InvalidCertificateException e)
            {
                throw e;
            }
        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
            // The signing flag is raised before anything else here and is cleared again in
            // OnNavigatedFrom.
            Utilities.setSigning(true);
            Utilities.ResetSession();
            
            // A null value, or one that is not an IList<NotificationChallenge>, yields null
            // through the as cast. An empty list is treated the same way: the page goes straight
            // back.
            Challenges = parameters["challenges"] as IList<NotificationChallenge>;

            if (Challenges == null || Challenges.Count == 0)
            {
                _navigationService.GoBackAsync();
                return;
            }

            // Index and IsLoading are reset so each list starts at its first challenge with no
            // loading state carried over.
            Index = 0;
            IsLoading = false;
            ShowNotification(Challenges[Index]);
        }

        /// <summary>
        /// Overrides the base no-op to clear the signing flag that OnNavigatedTo set.
        /// </summary>
        public override void OnNavigatedFrom(NavigationParameters parameters)
        {
            Utilities.setSigning(false);
        }
    }
}
