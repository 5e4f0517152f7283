/*
 * Runs one shared login attempt at a time and records how the user got in. LoginAsync sends the
 * user either to the PIN page or to the subclass's StandardLoginAsync, based on the persisted lock
 * flag and the subclass's LastLoginMethod. Callers that arrive while a login runs await the same
 * LoginTcs task. The PIN path navigates to "PINCodePage" and then waits on CustomPinAuthTcs, which
 * completes only when OnCustomPinAuthenticationAsync is called with the page's result, so that
 * call must follow every CustomPINAuthenticationAsync.
 */
using Prism.Navigation;
using System.Threading.Tasks;
using Xamarin.Essentials;
using static PriviLia.AppResources;

namespace PriviLia.Services
{
    public abstract class AbstractLoginService : ILoginService
    {
        private static string DEFAULT_AUTHENTICATION_TITLE = MSG_AUTH;
        private static string DEFAULT_PASSWORD_MESSAGE = ENTER_PASSWORD_MESSAGE;

        // Mensagem no dialogo do fingerprint
        public string FingerprintDialogTitle { get; set; } = DEFAULT_AUTHENTICATION_TITLE;
        // Mensagem no dialogo do PIN
        public string AlternativeAuthenticationTitle { get; set; } = DEFAULT_PASSWORD_MESSAGE;

        private TaskCompletionSource<CustomPinAuthenticationResult> CustomPinAuthTcs;
        private TaskCompletionSource<LoginMethod> LoginTcs;

        public bool IsLoggedIn { get; protected set; } = false;

        public INavigationService NavigationService { get; set; }

        /// <summary>
        /// Stored under "APPLICATION_LOCKED". OnCustomPinAuthenticationAsync sets it on a Locked
        /// result, and while it is true every LoginAsync takes the PIN path.
        /// </summary>
        public bool IsLocked => Preferences.Get("APPLICATION_LOCKED", false);

        public bool LoginInProgress => LoginTcs != null && !LoginTcs.Task.IsCompleted;

        public LoginMethod CurrentLoginMethod
        {
            get
            {
                if (!IsLoggedIn || LoginInProgress)
                    return LoginMethod.None;

                // Reads the result of the last LoginAsync, which has completed; while a new one
                // runs the method is not known yet and None is returned.
                return LoginTcs.Task.Result;
            }
        }

        public async Task<LoginMethod> LoginAsync()
        {
            // A caller arriving while a login runs awaits that same task instead of opening a
            // second prompt.
            if (LoginInProgress)
            {
                return await LoginTcs.Task;
            }

            LoginTcs = new TaskCompletionSource<LoginMethod>();
            LoginMethod result = LoginMethod.None;
            try
            {
                // The PIN page is used when the app is locked, or when the last successful
                // standard login was by ApplicationPin and IsCustomPinEnabledAsync now returns
                // false; otherwise the subclass decides.
                if(IsLocked || (LoginMethod.ApplicationPin.Equals(LastLoginMethod) && !IsCustomPinEnabledAsync()))
                {
                    if ((await CustomPINAuthenticationAsync()).Equals(CustomPinAuthenticationResult.Authenticated))
                    {
                        result = LoginMethod.ApplicationPin;
                        IsLoggedIn = true;
                        // Resetting the stored method sends the next LoginAsync down the standard
                        // path again, unless the lock flag is still set.
                        LastLoginMethod = LoginMethod.None;
                    }
                }
                else
                {
                    result = await StandardLoginAsync();
                    IsLoggedIn = !result.Equals(LoginMethod.None);
                    if (IsLoggedIn)
                    {
                        LastLoginMethod = result;
                    }
                }
            }
            finally
            {
                // A failed, cancelled or thrown login leaves the user logged out, and the callers
                // sharing it get None.
                IsLoggedIn = !result.Equals(LoginMethod.None);
                LoginTcs.TrySetResult(result);
            }
            return result;
        }

        protected abstract LoginMethod LastLoginMethod { get; set; }

        protected abstract Task<LoginMethod> StandardLoginAsync();

        public abstract bool IsCustomPinEnabledAsync();

        public void Logout()
        {
            IsLoggedIn = false;
        }

        public void OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult result)
        {
            // A result that arrives with no pending prompt, or for one already completed or
            // cancelled, is dropped.
            if (CustomPinAuthTcs != null && !CustomPinAuthTcs.Task.IsCompleted)
            {
                if (CustomPinAuthenticationResult.Locked.Equals(result))
                {
                    Preferences.Set("APPLICATION_LOCKED", true);
                }
                CustomPinAuthTcs.TrySetResult(result);
            }
        }

        public Task<LoginMethod> CurrentLoginAsync()
        {
            if (LoginInProgress)
            {
                return LoginTcs.Task;
            }

            return Task.FromResult(CurrentLoginMethod);
        }
        protected Task<CustomPinAuthenticationResult> CustomPINAuthenticationAsync()
        {
            // An unfinished earlier prompt is cancelled, so whoever awaits it gets a
            // TaskCanceledException; in LoginAsync the finally block then ends that login with
            // None.
            if (CustomPinAuthTcs != null && !CustomPinAuthTcs.Task.IsCompleted)
            {
                CustomPinAuthTcs.SetCanceled();
                CustomPinAuthTcs = null;
            }
            CustomPinAuthTcs = new TaskCompletionSource<CustomPinAuthenticationResult>();

            NavigationParameters navParams = new NavigationParameters
            {
                { "purpose", "Auth" }
            };
            // The navigation isn't awaited; the returned task finishes only when
            // OnCustomPinAuthenticationAsync supplies the PIN page's result.
            NavigationService.NavigateAsync("PINCodePage", navParams, true);

            return CustomPinAuthTcs.Task;
        }
    }
}
