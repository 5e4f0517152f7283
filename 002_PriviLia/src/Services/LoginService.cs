using System.Threading.Tasks;
using PriviLia.Helpers;
using Xamarin.Essentials;

namespace PriviLia.Services
{
    /// <summary>
    /// The app's login: the device's face recognition when it has it, else its screen lock.
    /// </summary>
    public class LoginService : AbstractLoginService
    {
        private const string PREFERENCES_KEY_LAST_LOGIN_METHOD = "LAST_LOGIN_METHOD";

        private readonly IPasswordAuth PasswordAuth;
        private readonly IFaceAuth FaceAuth;

        public LoginService(IPasswordAuth passwordAuth, IFaceAuth faceAuth)
        {
            PasswordAuth = passwordAuth;
            FaceAuth = faceAuth;
        }

        protected override LoginMethod LastLoginMethod
        {
            get => (LoginMethod)Preferences.Get(PREFERENCES_KEY_LAST_LOGIN_METHOD, (int)LoginMethod.None);
            set => Preferences.Set(PREFERENCES_KEY_LAST_LOGIN_METHOD, (int)value);
        }

        protected override async Task<LoginMethod> StandardLoginAsync()
        {
            bool authenticated;
            if (IsFaceAuthAvailable)
            {
                var faceAuthTcs = new TaskCompletionSource<bool>();
                FaceAuth.Authneticate(() => faceAuthTcs.TrySetResult(true), () => faceAuthTcs.TrySetResult(false));
                authenticated = await faceAuthTcs.Task;
            }
            else if (IsPasswordAuthAvailable)
            {
                authenticated = await PasswordAuth.Authneticate();
            }
            else
            {
                authenticated = false;
            }
            return authenticated ? LoginMethod.Native : LoginMethod.None;
        }

        /// <summary>
        /// The app's own PIN is needed when the app must be protected and the device offers no
        /// protection of its own.
        /// </summary>
        public override bool IsCustomPinEnabledAsync()
        {
            return Settings.INTERNAL_PROTECTION_REQUIRED && !IsFaceAuthAvailable && !IsPasswordAuthAvailable;
        }

        private bool IsFaceAuthAvailable => FaceAuth != null && FaceAuth.GetAviability();

        private bool IsPasswordAuthAvailable => PasswordAuth != null && PasswordAuth.GetAviability();
    }
}
