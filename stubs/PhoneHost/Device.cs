// Stands in for the phone's own services that the app's platform project hands in: closing the
// app, the screen-lock prompt (answered by the person at the host), face recognition (this phone
// has none), the push service's registration tokens (kept on disk), the notification tray, toasts
// and the device language.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Plugin.Multilingual;
using PriviLia.Services;
using Xamarin.Essentials;

namespace PhoneHost
{
    public class CloseApp : ICloseApp
    {
        public bool Closed { get; private set; }

        public event Action OnExit;

        public void Exit()
        {
            Closed = true;
            OnExit?.Invoke();
        }
    }

    /// <summary>The device's screen lock: a prompt that stays open until the person answers it.</summary>
    public class PasswordAuth : IPasswordAuth
    {
        public const string Unlock = "Unlock", Cancel = "Cancel";

        readonly Dialogs dialogs;

        public PasswordAuth(Dialogs dialogs) => this.dialogs = dialogs;

        public Task<bool> Authneticate()
        {
            var answer = new TaskCompletionSource<bool>();
            dialogs.Open("Screen lock", "Confirm it's you", new[] { Unlock, Cancel }, button => answer.TrySetResult(button == Unlock));
            return answer.Task;
        }

        public bool GetAviability() => true;
    }

    public class FaceAuth : IFaceAuth
    {
        public void Authneticate(Action successAction, Action denyAction) => denyAction();

        public bool GetAviability() => false;
    }

    /// <summary>One random push token per sender, kept in the device's preferences until deleted.</summary>
    public class FirebaseServiceId : IFirebaseServiceId
    {
        static string Key(string authEntity, string scope) => $"push-token:{authEntity}:{scope}";

        public Task<string> GetTokenAsync(string authEntity, string scope)
        {
            var token = Preferences.Get(Key(authEntity, scope), (string)null);
            if (token == null)
            {
                var bytes = new byte[32];
                RandomNumberGenerator.Fill(bytes);
                token = Convert.ToHexString(bytes).ToLowerInvariant();
                Preferences.Set(Key(authEntity, scope), token);
            }
            return Task.FromResult(token);
        }

        public void DeleteToken(string authEntity, string scope) => Preferences.Set(Key(authEntity, scope), (string)null);
    }

    /// <summary>The notification tray: pushes land in it; the app clears it.</summary>
    public class NotificationHandler : INotificationHandler
    {
        public List<string> Tray { get; } = new List<string>();

        public void ClearNotifications() => Tray.Clear();
    }

    /// <summary>Toasts: printed as they come, and kept for the next screen print.</summary>
    public class Message : IMessage
    {
        public List<string> Toasts { get; } = new List<string>();

        public void ShortAlert(string message) => Show(message);

        public void LongAlert(string message) => Show(message);

        void Show(string message)
        {
            Toasts.Add(message);
            Console.WriteLine("[toast] " + message);
        }
    }

    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo() => CrossMultilingual.Current.DeviceCultureInfo;

        public void SetLocale(CultureInfo ci) => CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = ci;
    }
}
