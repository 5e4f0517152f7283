/*
 * Tests the app's PIN page view model, its PIN hashing and the login service against storage that
 * is fresh for every test. AppStorageTest points the storage folder at a new temporary folder and
 * resets Settings before each test, then deletes the folder afterwards. PIN page tests open the
 * view model on the host's main thread with a Recorder in every service role and press keys
 * through PINCommand. They then compare the page Title and the recorded events with texts read
 * from the app's resources. Login tests build LoginService over a ScreenLock whose answer each
 * test sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using PhoneHost;
using Prism.Navigation;
using Prism.Services;
using PriviLia;
using PriviLia.Helpers;
using PriviLia.Services;
using PriviLia.ViewModels;
using Xamarin.Essentials;
using Xunit;

namespace Tests.App
{
    /// <summary>Points the app's secure storage at a fresh temporary folder for each test.</summary>
    public abstract class AppStorageTest : IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each test its own folder, since xUnit builds a new test
        /// class instance for every test. Nothing creates the folder here; DeviceStore does so on
        /// first use.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "essentials-" + Guid.NewGuid());

        protected AppStorageTest()
        {
            // DeviceStore reads this variable on every access, so setting it here redirects all
            // storage the test touches. The variable is process-wide, which is why the deriving
            // classes share one xUnit collection and never run in parallel with each other.
            Environment.SetEnvironmentVariable("ESSENTIALS_DATA", folder);
            Settings.Reset();
        }

        /// <summary>
        /// Deletes the folder recursively, together with every store file DeviceStore wrote into
        /// it.
        /// </summary>
        public void Dispose() => Directory.Delete(folder, true);
    }

    [Collection("device storage")]
    public class PinTests : AppStorageTest
    {
        /// <summary>
        /// Expected texts come from the app's own AppResources in the app assembly, so the tests
        /// follow the current wording; GetString gives null for an unknown key.
        /// </summary>
        static readonly ResourceManager Resources = new ResourceManager("PriviLia.AppResources", typeof(PriviLia.App).Assembly);

        static string Text(string key) => Resources.GetString(key);

        /// <summary>What the PIN page shows and sends: its alerts, PIN results and the parameters it goes back with.</summary>
        class Recorder : IPageDialogService, INavigationService, ILoginService, ICloseApp, IMessage
        {
            /// <summary>
            /// Each entry is a kind word (alert, navigate, back, pin, exit or toast) followed by
            /// its argument, kept in call order, so a test can compare the whole sequence at once.
            /// </summary>
            public readonly List<string> Events = new List<string>();

            public Task DisplayAlertAsync(string title, string message, string cancelButton)
            {
                // Only the message is kept; the title and button text are dropped.
                Events.Add("alert " + message);
                return Task.CompletedTask;
            }

            /// <summary>
            /// The two-button dialog throws, so a test fails if the page asks a question nobody
            /// expects.
            /// </summary>
            public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton) => throw new NotSupportedException();

            public Task NavigateAsync(string name, NavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
            {
                Events.Add("navigate " + name);
                return Task.CompletedTask;
            }

            public Task<bool> GoBackAsync(NavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
            {
                // Parameters become key=value pairs joined by commas. With no parameters the entry
                // is "back " with a trailing space, as the Auth test expects.
                Events.Add("back " + string.Join(",", parameters?.Select(p => p.Key + "=" + p.Value) ?? new string[0]));
                return Task.FromResult(true);
            }

            /// <summary>
            /// The enum's name is recorded, for example "pin Authenticated" or "pin Locked".
            /// </summary>
            public void OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult result) => Events.Add("pin " + result);

            public INavigationService NavigationService { get; set; }
            /// <summary>
            /// Custom PIN is reported as enabled, and the login state is fixed at not logged in and
            /// not locked.
            /// </summary>
            public bool IsCustomPinEnabledAsync() => true;
            public bool IsLoggedIn => false;
            public bool IsLocked => false;
            public bool LoginInProgress => false;
            public LoginMethod CurrentLoginMethod => LoginMethod.None;
            public Task<LoginMethod> CurrentLoginAsync() => throw new NotSupportedException();
            public Task<LoginMethod> LoginAsync() => throw new NotSupportedException();
            public void Logout() { }
            public string AlternativeAuthenticationTitle { get; set; }
            public void Exit() => Events.Add("exit");
            public void ShortAlert(string message) => Events.Add("toast " + message);
            public void LongAlert(string message) => Events.Add("toast " + message);
        }

        readonly Recorder recorder = new Recorder();

        /// <summary>The device's screen lock, answered as the test says.</summary>
        class ScreenLock : IPasswordAuth
        {
            /// <summary>
            /// The default answer unlocks; tests swap in one that throws or one that waits on a
            /// TaskCompletionSource.
            /// </summary>
            public Func<Task<bool>> Answer = () => Task.FromResult(true);
            public Task<bool> Authneticate() => Answer();
            public bool GetAviability() => true;
        }

        /// <summary>
        /// Runs once, before the first test of the class uses the host, so Platform.MainThread
        /// exists for Open and Press.
        /// </summary>
        static PinTests() => Platform.Init();

        /// <summary>The PIN page's view model as Prism shows it, for the given purpose.</summary>
        PINCodePageViewModel Open(string purpose) => Platform.MainThread.Invoke(() =>
        {
            // One Recorder fills all five service roles, so dialogs, navigation, PIN results, exit
            // and toasts all land in one ordered list.
            var vm = new PINCodePageViewModel(recorder, recorder, recorder, recorder, recorder);
            var parameters = new NavigationParameters { { "purpose", purpose } };
            // Calls Prism's two navigation callbacks in the order Prism uses, both with the
            // purpose parameter (Setup or Auth).
            vm.OnNavigatingTo(parameters);
            vm.OnNavigatedTo(parameters);
            return vm;
        });

        /// <summary>Presses the keys as the page's buttons do ("DEL" or digits), then lets the posted work run.</summary>
        static void Press(PINCodePageViewModel vm, params string[] keys)
        {
            // Every key except "DEL" is split into single characters, so "2468" becomes four
            // presses; each press runs on the main thread, as a button tap would.
            foreach (var key in keys.SelectMany(k => k == "DEL" ? new[] { k } : k.Select(c => c.ToString())))
                Platform.MainThread.Invoke(() => vm.PINCommand.Execute(key));
            Platform.MainThread.Invoke(() => { });
        }

        [Fact]
        public void PasswordHashAcceptsOnlyTheRightPin()
        {
            var hash = PasswordHash.CreateHash("2468");

            Assert.True(PasswordHash.ValidatePassword("2468", hash));
            Assert.False(PasswordHash.ValidatePassword("2469", hash));
            // Two hashes of the same PIN differ, so a stored hash can only be checked through
            // ValidatePassword, never by comparing strings.
            Assert.NotEqual(hash, PasswordHash.CreateHash("2468"));
        }

        /// <summary>
        /// Repeated digits and runs up or down, including the wrapping 7890 and 1098, are refused
        /// with the trivial-PIN alert and leave the page on the desired-PIN prompt. 1357 and 1243
        /// move the page to the confirm prompt with no alert.
        /// </summary>
        [Theory]
        [InlineData("1111", false)]
        [InlineData("1234", false)]
        [InlineData("7890", false)]
        [InlineData("4321", false)]
        [InlineData("1098", false)]
        [InlineData("1357", true)]
        [InlineData("1243", true)]
        public void SetupRefusesTrivialPins(string pin, bool accepted)
        {
            var vm = Open("Setup");
            Press(vm, pin);

            Assert.Equal(accepted ? Text("MSG_CONFIRM_PIN") : Text("MSG_PIN_DESIRED"), vm.Title);
            Assert.Equal(accepted ? new string[0] : new[] { "alert " + Text("ERROR_PIN_TRIVIAL") }, recorder.Events);
        }

        [Fact]
        public void SetupRefusesTwoDifferentPinsAndStoresTwoSameOnes()
        {
            var vm = Open("Setup");
            // 1357 is taken as the desired PIN and 1358 as its confirmation. The two differ, so
            // the page alerts and starts over without storing anything.
            Press(vm, "1357", "1358");

            Assert.Equal(Text("MSG_PIN_DESIRED"), vm.Title);
            Assert.Equal(new[] { "alert " + Text("ERROR_PIN_DIFFERENT") }, recorder.Events);
            Assert.Null(Settings.ApplicationPIN);

            // The second confirmation types 2, 4 and 9, deletes the 9 with DEL, then types 6 and
            // 8, giving 2468 to match the new desired PIN.
            Press(vm, "2468", "2", "4", "9", "DEL", "6", "8");

            Assert.True(PasswordHash.ValidatePassword("2468", Settings.ApplicationPIN));
            // Skip(1) leaves out the earlier different-PIN alert. A match shows the success alert
            // and goes back with Result=PINSetupSuccessfull.
            Assert.Equal(new[] { "alert " + Text("MSG_PIN_SET_SUCCESS"), "back Result=PINSetupSuccessfull" }, recorder.Events.Skip(1));
        }

        [Fact]
        public void WrongPinsCountDownAndLockTheApp()
        {
            Settings.ApplicationPIN = "2468";
            var vm = Open("Auth");
            // Ten attempts are allowed: each wrong PIN shows the wrong-PIN message followed by the
            // attempts left, counting from 9 down to 1.
            for (var left = 9; left > 0; left--)
            {
                Press(vm, "1357");
                Assert.Equal($"{Text("ERROR_WRONG_PIN")} {left}", vm.Title);
            }

            // The right PIN before the last attempt logs in (the page closes) and starts the count again.
            Press(vm, "2468");
            // A right PIN records only Authenticated and a back navigation without parameters.
            Assert.Equal(new[] { "pin Authenticated", "back " }, recorder.Events);
            Assert.Equal(10, Settings.ApplicationPINAttemptsLeft);

            recorder.Events.Clear();
            vm = Open("Auth");
            // Ten wrong PINs use up every attempt, so the right PIN pressed after them is no
            // longer accepted.
            for (var i = 0; i < 10; i++)
                Press(vm, "1357");
            Press(vm, "2468");

            Assert.Equal(Text("ERROR_EXCEEDED_MAXIMUM_ATTEMPTS"), vm.Title);
            // Locked is recorded once and no wrong-PIN alert appears, since the page reports the
            // count through its Title.
            Assert.Equal(new[] { "pin Locked" }, recorder.Events);
            Assert.Equal(0, Settings.ApplicationPINAttemptsLeft);

            // The lock outlives the page.
            Assert.Equal(Text("ERROR_EXCEEDED_MAXIMUM_ATTEMPTS"), Open("Auth").Title);
            // A new Auth page reports Locked as soon as it is navigated to.
            Assert.Equal(new[] { "pin Locked", "pin Locked" }, recorder.Events);
        }

        [Fact]
        public async Task AScreenLockThatFailsEndsTheLogin()
        {
            // The screen lock throws from Authneticate. LoginAsync passes the exception on and
            // must still clear LoginInProgress.
            var login = new LoginService(new ScreenLock { Answer = () => throw new InvalidOperationException("no screen lock") }, null);

            await Assert.ThrowsAsync<InvalidOperationException>(login.LoginAsync);
            Assert.False(login.LoginInProgress);
        }

        [Fact]
        public async Task ALoggedInUserWhoClosesThePinPageIsLoggedOut()
        {
            var login = new LoginService(new ScreenLock(), null) { NavigationService = recorder };
            // The default ScreenLock unlocks, so the first login uses the device's screen lock.
            Assert.Equal(LoginMethod.Native, await login.LoginAsync());

            // Too many wrong PINs have locked the app, so the next login asks for the PIN.
            Preferences.Set("APPLICATION_LOCKED", true);
            // Not awaited yet: this login waits on the PIN page until a PIN result arrives.
            var again = login.LoginAsync();
            Assert.Equal(new[] { "navigate PINCodePage" }, recorder.Events);
            // Reporting NotAuthenticated stands for closing the PIN page without a PIN; the
            // waiting login then ends with None and logs the user out.
            login.OnCustomPinAuthenticationAsync(CustomPinAuthenticationResult.NotAuthenticated);

            Assert.Equal(LoginMethod.None, await again);
            Assert.False(login.IsLoggedIn);
        }

        [Fact]
        public async Task TheLoginMethodCanBeReadWhileANewLoginRuns()
        {
            var screenLock = new ScreenLock();
            var login = new LoginService(screenLock, null);
            await login.LoginAsync();
            // The second login's screen lock waits on this source, which holds that login open
            // until SetResult.
            var answer = new TaskCompletionSource<bool>();
            screenLock.Answer = () => answer.Task;
            var again = login.LoginAsync();

            // The read runs on another thread, and WaitAsync throws after 5 seconds, so a read
            // blocked behind the running login fails the test instead of hanging. While the new
            // login runs, the read sees None.
            Assert.Equal(LoginMethod.None, await Task.Run(() => login.CurrentLoginMethod).WaitAsync(TimeSpan.FromSeconds(5)));
            answer.SetResult(true);
            // Once the screen lock answers, the second login completes with Native.
            Assert.Equal(LoginMethod.Native, await again);
        }
    }
}
