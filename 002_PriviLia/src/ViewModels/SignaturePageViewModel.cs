/*
 * Shows one incoming authentication or signing request and turns the user's choice into at most
 * one of two caller-supplied tasks. OnNavigatingTo reads the texts and the two unstarted tasks
 * from the navigation parameters, picks button labels from the purpose, and listens for
 * EnteredBackground. Whichever of Accept or Deny comes first runs its task on a worker thread,
 * then goes back with SIGNATURE_PAGE_RESULT set to ACCEPT or DENIED. Leaving the page, or a
 * background message, while the request is undecided counts as a deny.
 */
using Xamarin.Essentials;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PriviLia.Services;
using PriviLia.Helpers;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using Plugin.Vibrate;
using Timer = System.Timers.Timer;
using static PriviLia.Models.AuthenticationRequest;

namespace PriviLia.ViewModels
{
    public class SignaturePageViewModel : ChildViewModelBase, INavigationAware, INavigatedAware, INavigatingAware
    {
        /// <summary>
        /// These three strings form the result handed back to the previous page:
        /// SIGNATURE_PAGE_RESULT is the parameter key, and RESULT_ACCEPTED or RESULT_DENIED is its
        /// value.
        /// </summary>
        public static readonly string RESULT_ACCEPTED = "ACCEPT";
        public static readonly string RESULT_DENIED = "DENIED";
        public static readonly string SIGNATURE_PAGE_RESULT = "SIGNATURE_PAGE_RESULT";
        private bool _isLoading;

        public DelegateCommand AcceptCommand
        {
            get => _acceptCommand;
            set
            {
                if (object.Equals(_acceptCommand, value))
                {
                    return;
                }
                _acceptCommand = value;
                OnPropertyChanged(nameof(AcceptCommand));
            }
        }

        public DelegateCommand DenyCommand
        {
            get => _denyCommand;
            set
            {
                if (object.Equals(_denyCommand, value))
                {
                    return;
                }
                _denyCommand = value;
                OnPropertyChanged(nameof(DenyCommand));
            }
        }

        /// <summary>
        /// True while the chosen task runs. Accept and Deny change it only through
        /// Device.BeginInvokeOnMainThread, so it changes on the main thread.
        /// </summary>
        public bool IsLoading
        {
            get => this._isLoading;
            set
            {
                if (this._isLoading == value)
                {
                    return;
                }

                this.SetProperty(ref this._isLoading, value);
                this.RaisePropertyChanged(nameof(this.IsLoading));
            }
        }

        /// <summary>
        /// Tasks received in OnNavigatingTo, and at most one of them is run. They must not have
        /// been started, because RunSynchronously throws InvalidOperationException on a started
        /// task.
        /// </summary>
        private Task _allowTask = null;
        private Task _denyTask = null;
        /// <summary>
        /// Moves from PENDING once, to ACCEPTED or DENIED, and is never reset. Accept and Deny
        /// check it first, so a second tap, a background message or leaving after a choice does
        /// nothing.
        /// </summary>
        private ResultEnum Result = ResultEnum.PENDING;
        /// <summary>
        /// Set once the page has been navigated away from; Deny reads it before navigating.
        /// </summary>
        private bool _left = false;

        private string _title = "";
        private string _body = "";
        private string _acceptText = "";
        private string _denyText = "";
        private INavigationService navigation;
        private DelegateCommand _acceptCommand;
        private DelegateCommand _denyCommand;

        public SignaturePageViewModel(
            INavigationService navigationService,
            IPageDialogService dialogService,
            ICloseApp closeApp,
            IPasswordAuth passwordAuth,
            IFaceAuth faceAuth,
            IFirebaseServiceId firebaseService,
            INotificationHandler notificationHandler,
            IMessage messageService) : base(
                navigationService,
                dialogService,
                closeApp,
                passwordAuth,
                faceAuth,
                firebaseService,
                notificationHandler,
                messageService)
        {
            // Both commands are created once here and share the one-shot Result guard.
            this.AcceptCommand = new DelegateCommand(Accept);
            this.DenyCommand = new DelegateCommand(Deny);

            this.navigation = navigationService;
            IsLoading = false;
        }

        private enum ResultEnum
        {
            PENDING,
			ACCEPTED,
            DENIED
        }


        public string Title
        {
            get => this._title;
            set
            {
                // The ordinal comparison makes the setter a no-op for identical text, so no change
                // notification is raised. The other text properties work the same way.
                if (string.Equals(_title, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                this.SetProperty(ref this._title, value);
            }
        }

        public string Body
        {
            get => this._body;
            set
            {
                if (string.Equals(_body, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                this.SetProperty(ref this._body, value);
            }
        }
        public string AcceptText
        {
            get => this._acceptText;
            set
            {
                if (string.Equals(_acceptText, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                this.SetProperty(ref this._acceptText, value);
            }
        }
        public string DenyText
        {
            get => this._denyText;
            set
            {
                if (string.Equals(_denyText, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                this.SetProperty(ref this._denyText, value);
            }
        }

        void Accept()
        {
            // Only the first choice counts.
            if (Result != ResultEnum.PENDING)
                return;
            // Result is set on the calling thread before any work is queued. A second Accept, or a
            // Deny arriving while the task runs, therefore returns at the guard.
            Result = ResultEnum.ACCEPTED;
            // The caller's task runs on a thread-pool thread, so the main thread stays free while
            // it blocks.
            Task.Run(() =>
            {
                Device.BeginInvokeOnMainThread(() => IsLoading = true);
                try
                {
                    // RunSynchronously executes the task on this worker thread and stores any
                    // fault in the task. GetResult then rethrows that fault, so a failed accept
                    // skips the navigation below and only the finally step runs.
                    _allowTask.RunSynchronously();
                    _allowTask.GetAwaiter().GetResult();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavigationParameters naviParams = new NavigationParameters();
                        naviParams.Add(SIGNATURE_PAGE_RESULT, RESULT_ACCEPTED);
                        // Goes back with SIGNATURE_PAGE_RESULT set to ACCEPT, and clears the
                        // signing flag after the navigation has started.
                        _navigationService.GoBackAsync(naviParams);
                        Utilities.setSigning(false);
                    });
                }
                finally
                {
                    // Runs whether the task succeeded or threw, so the busy state is always
                    // cleared.
                    Device.BeginInvokeOnMainThread(() => IsLoading = false);
                }
            });
        }

        void Deny()
        {
            if (Result != ResultEnum.PENDING)
                return;
            Result = ResultEnum.DENIED;
            Task.Run(() =>
            {
                Device.BeginInvokeOnMainThread(() => IsLoading = true);
                try
                {
                    // Unlike Accept, this path does not check the task's outcome, so the page goes
                    // back with DENIED even if the deny task faulted.
                    _denyTask.RunSynchronously();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NavigationParameters naviParams = new NavigationParameters();
                        naviParams.Add(SIGNATURE_PAGE_RESULT, RESULT_DENIED);
                        // A page already left is not gone back from again.
                        if (!_left)
                            _navigationService.GoBackAsync(naviParams);
                        Utilities.setSigning(false);
                    });
                }
                finally
                {
                    Device.BeginInvokeOnMainThread(() => IsLoading = false);
                }
            });

        }
        public override void OnNavigatingTo(NavigationParameters parameters)
        {
            base.OnNavigatingTo(parameters);
            // The signing flag is raised before the page shows. It is cleared again by
            // OnNavigatedFrom or by the Accept and Deny paths.
            Utilities.setSigning(true);
            Utilities.ResetSession();
            Title = (string)parameters["title"];
            Body = (string)parameters["body"];
            // The purpose must equal AUTHENTICATION exactly (ordinal, case-sensitive) to get
            // accept and deny labels; any other string gets sign and revoke labels.
            if (((string)parameters["purpose"]).Equals("AUTHENTICATION"))
            {
                AcceptText = AppResources.ACCEPT_BUTTON;
                DenyText = AppResources.DENY_BUTTON;
            }
            else
            {
                AcceptText = AppResources.SIGN_BUTTON;
                DenyText = AppResources.REVOKE_BUTTON;
            }

            // Both entries must hold Task objects that have not been started. They are only stored
            // here and run once the user chooses.
            _allowTask = (Task)parameters["allowTask"];
            _denyTask = (Task)parameters["denyTask"];


            // The subscriber key is the class type, not this instance. Unsubscribing first drops
            // any earlier subscription, even one left by another instance, so only one handler
            // stays registered.
            MessagingCenter.Unsubscribe<Page>(this.GetType(), "EnteredBackground");
            MessagingCenter.Subscribe<Page>(this.GetType(), "EnteredBackground", (s) =>
            {
                // A background message denies only a request that is still pending; after a choice
                // it is ignored.
                if (Result == ResultEnum.PENDING)
                    Deny();
            });

        }
        public void OnNavigatedTo(NavigationParameters parameters)
        {
        }
        public override void OnNavigatedFrom(NavigationParameters parameters)
        {
            // Unsubscribing first stops a later background message from reaching this page once it
            // has gone.
            MessagingCenter.Unsubscribe<Page>(GetType(), "EnteredBackground");
            Utilities.setSigning(false);
            // _left is set before Deny runs, so the deny path below records the result without
            // going back again.
            _left = true;
            if (Result == ResultEnum.PENDING)
                Deny();
        }
    }
}
