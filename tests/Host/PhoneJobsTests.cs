using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using OtpNet;
using PhoneHost;
using PriviLia.Helpers;
using PriviLia.ViewModels;
using Xunit;

namespace Tests.Host
{
    /// <summary>The app's jobs, typed on the phone stand-in as a person would, against the server stand-in.</summary>
    [Collection("device storage")]
    public class PhoneJobsTests : ServerStandInTest
    {
        /// <summary>
        /// Set by LogIn or directly by a test. It stays null when a test fails before starting one,
        /// hence the null check in DisposeAsync.
        /// </summary>
        Phone phone;

        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            // The app keeps its licence lists in memory for the life of its process; a new phone starts with none.
            Settings.Reset();
        }

        public override async Task DisposeAsync()
        {
            // The phone goes first, while the server it talks to still runs.
            phone?.Dispose();
            await base.DisposeAsync();
        }

        async Task<string> NewUser(string username) =>
            (await Admin("/stub/users", new { username, password = "pw-" + username })).GetProperty("registration_link").GetString();

        /// <summary>
        /// Single throws unless exactly one request has the id.
        /// </summary>
        async Task<string> State(int id) =>
            (await Admin("/stub/requests")).EnumerateArray().Single(r => r.GetProperty("id").GetInt32() == id).GetProperty("state").GetString();

        /// <summary>
        /// The state of each of the user's licences, such as confirmed.
        /// </summary>
        async Task<string[]> Licences(string username) =>
            (await Admin("/stub/users/" + username)).GetProperty("licences").EnumerateArray().Select(l => l.GetProperty("state").GetString()).ToArray();

        /// <summary>
        /// Intermediate screens are dropped: only the screen after the last line is returned, and
        /// null when no lines are given.
        /// </summary>
        string Run(params string[] lines)
        {
            string screen = null;
            foreach (var line in lines) screen = phone.Run(line);
            return screen;
        }

        string LogIn()
        {
            // A new phone opens on the screen lock alert; answering Unlock returns the screen
            // shown after login.
            phone = Phone.Start(new Uri(url));
            Assert.Contains("-- alert: Screen lock:", phone.Screen());
            return phone.Run("answer Unlock");
        }

        /// <summary>A logged-in phone holding the licences of a new user, registered from the QR code.</summary>
        async Task<string> Registered(string username)
        {
            var link = await NewUser(username);
            LogIn();
            // Allow grants the prompt that follows login and opens Register, the scan registers
            // from the link, and OK dismisses the Success alert.
            return Run("answer Allow", "scan " + link, "answer OK");
        }

        /// <summary>The view model of the page shown modally on top.</summary>
        T Shown<T>() => Platform.MainThread.Invoke(() => (T)phone.App.MainPage.Navigation.ModalStack.Last().BindingContext);

        /// <summary>The names of the properties that the page on top changes off the main thread from now on.</summary>
        List<string> OffMainThreadChanges()
        {
            var changes = new List<string>();
            // Only changes raised off the main thread are kept, under a lock since they may arrive
            // from several threads at once. The handler stays attached for the page's life.
            Shown<INotifyPropertyChanged>().PropertyChanged += (s, e) => { if (!Platform.MainThread.IsCurrent) lock (changes) changes.Add(e.PropertyName); };
            return changes;
        }

        [Fact]
        public void RefusingTheScreenLockClosesTheApp()
        {
            phone = Phone.Start(new Uri(url));
            // The Codes page lies under the screen lock alert, and Cancel there closes the app.
            Assert.StartsWith("== Codes", phone.Screen());
            Assert.Contains("(the app has closed)", phone.Run("answer Cancel"));
            Assert.True(phone.Closed);
        }

        [Fact]
        public async Task RegisteringFromTheQrCodeAndFromAnAppLinkShowsTheCodes()
        {
            var link = await NewUser("bob");
            // After unlocking, the app asks for a permission with Allow and Deny.
            Assert.Contains("[Allow] [Deny]", LogIn());
            Assert.StartsWith("== Register", phone.Run("answer Allow"));
            Assert.Contains("-- alert: Success:", phone.Run("scan " + link));
            // A code row shows two groups of three digits followed by the issuer. Registering adds
            // the Ixranix row, and every licence on the server ends confirmed.
            Assert.Matches(@"row: \d{3} \d{3} \| Ixranix", Run("answer OK", "wait 1.5"));
            Assert.All(await Licences("bob"), state => Assert.Equal("confirmed", state));

            await NewUser("carol");
            // An app link with session and code registers a second user, so two Ixranix rows
            // appear.
            Assert.Contains("-- alert: Success:", phone.Run("link https://app.example/reg/?session=carol&code=pw-carol"));
            Assert.Equal(2, Regex.Matches(Run("answer OK", "wait 1.5"), @"row: \d{3} \d{3} \| Ixranix").Count);
            Assert.All(await Licences("carol"), state => Assert.Equal("confirmed", state));

            // A path the app does not handle gives an error alert.
            Assert.Contains("-- alert: Error: This link cannot be opened by the app.", phone.Run("link https://app.example/other/thing"));
        }

        [Fact]
        public async Task ARegistrationLinkOpenedOnIosRegisters()
        {
            await Registered("bob");
            await NewUser("carol");
            // Calls the app's iOS link entry point directly on the main thread; the screen command
            // then reads the result.
            Platform.MainThread.Invoke(() => phone.App.OnAppLinkRequestReceivediOS(new Uri("https://app.example/reg/?session=carol&code=pw-carol")));
            Assert.Contains("-- alert: Success:", phone.Run("screen"));
            Assert.All(await Licences("carol"), state => Assert.Equal("confirmed", state));
            phone.Run("answer OK");
        }

        [Fact]
        public async Task AnOtpauthCodeShowsTheLiveCodeAndTappingItCopiesIt()
        {
            await Registered("bob");
            Assert.StartsWith("== QR login", phone.Run("tap scanqr.png"));
            const string secret = "JBFHX9CSUMMI2IFV";
            // Scanned from the QR login page, an otpauth URL adds a TOTP licence under the issuer
            // Acme.
            Assert.Contains("-- alert: Success:", phone.Run($"scan otpauth://totp/TOTP-X1?secret={secret}&issuer=Acme"));
            var totp = new Totp(Base32Encoding.ToBytes(secret));
            var before = totp.ComputeTotp();
            var row = Regex.Match(Run("answer OK", "wait 1.5"), @"row: (\d{3}) (\d{3}) \| Acme");
            var shown = row.Groups[1].Value + row.Groups[2].Value;
            // The code is computed both before and after reading the screen, as the time step may
            // turn over in between; the shown code must equal either one.
            Assert.Contains(shown, new[] { before, totp.ComputeTotp() });
            Assert.Matches(@"clipboard: \d{6}\n", phone.Run("tap Acme"));
            // The copied code must be the shown one or the current one, again because the step may
            // turn over.
            Assert.Contains(Plugin.Clipboard.Clipboard.Text, new[] { shown, totp.ComputeTotp() });
        }

        [Fact]
        public async Task ThePeriodicCheckShowsPendingsOnlyInTheForeground()
        {
            await Registered("bob");
            var login = await NewRequest("bob", "AUTHENTICATION", "Log in to the shop", "From Zurich");
            // After 11 seconds in the foreground, the periodic check has opened the pending login
            // with its texts and the Accept and Deny buttons.
            var screen = Run("wait 11");
            Assert.StartsWith("== SignaturePage", screen);
            Assert.Contains("label: Log in to the shop\nlabel: From Zurich\nbutton: Accept\nbutton: Deny", screen);
            Assert.Contains("toast: Login accepted", phone.Run("tap Accept"));
            Assert.Equal("accepted", await State(login.Id));

            // Asleep, the same wait leaves the Codes page in place; the pending transaction
            // appears only after resume.
            phone.Run("sleep");
            var transaction = await NewRequest("bob", "TRANSACTION_SIGNATURE", "Pay", "100 CHF to Acme");
            Assert.StartsWith("== Codes", phone.Run("wait 11"));
            Assert.Contains("label: Pay\nlabel: 100 CHF to Acme\nbutton: Sign\nbutton: Reject", phone.Run("resume"));
            Assert.Contains("toast: Transaction denied", phone.Run("tap Reject"));
            Assert.Equal("denied", await State(transaction.Id));
        }

        [Fact]
        public async Task APushShowsThePendingAtOnce()
        {
            await Registered("bob");
            var transaction = await NewRequest("bob", "TRANSACTION_SIGNATURE", "Pay", "5 CHF");
            // A push opens the pending transaction without waiting for the periodic check.
            Assert.Contains("button: Sign\nbutton: Reject", phone.Run("push NotificationReceived"));
            Assert.Contains("toast: Transaction accepted", phone.Run("tap Sign"));
            Assert.Equal("accepted", await State(transaction.Id));

            var login = await NewRequest("bob", "AUTHENTICATION");
            Assert.Contains("button: Accept\nbutton: Deny", phone.Run("push NotificationReceived"));
            Assert.Contains("toast: Login denied", phone.Run("tap Deny"));
            Assert.Equal("denied", await State(login.Id));
        }

        [Fact]
        public async Task AnsweringAPendingChangesThePageOnTheMainThread()
        {
            await Registered("bob");
            var login = await NewRequest("bob", "AUTHENTICATION");
            phone.Run("push NotificationReceived");
            // Subscribes to the pending page's view model before the tap, so any change the answer
            // makes off the main thread is caught.
            var offMain = OffMainThreadChanges();
            phone.Run("tap Accept");
            Assert.Equal("accepted", await State(login.Id));
            Assert.Empty(offMain);
        }

        [Fact]
        public async Task AcceptAndDenyTappedBeforeThePageClosesAnswerOnceAndGoBackOnce()
        {
            await Registered("bob");
            // Opening the menu first puts a page under the pending one, and that page must remain
            // afterwards.
            phone.Run("tap ic_menu");
            var login = await NewRequest("bob", "AUTHENTICATION");
            phone.Run("push NotificationReceived");
            var page = Shown<SignaturePageViewModel>();
            // Both commands run in one main-thread call, before the page can close. Only the first
            // answer reaches the server, and the app goes back once, leaving Menu.
            Platform.MainThread.Invoke(() => { page.AcceptCommand.Execute(null); page.DenyCommand.Execute(null); });
            Assert.StartsWith("== Menu", phone.Run("screen"));
            Assert.Equal("accepted", await State(login.Id));
            // Back to the codes: the menu's subscriptions would outlive this phone.
            phone.Run("back");
        }

        [Fact]
        public async Task GoingBackFromAPendingDeniesItAndKeepsThePageBelow()
        {
            await Registered("bob");
            phone.Run("tap ic_menu");
            var login = await NewRequest("bob", "AUTHENTICATION");
            phone.Run("push NotificationReceived");
            // The device's back button, which Prism turns into a back navigation from the page.
            Platform.MainThread.Invoke(() => Shown<SignaturePageViewModel>().BackCommand.Execute(null));
            Assert.StartsWith("== Menu", phone.Run("screen"));
            // Going back counts as denying the request.
            Assert.Equal("denied", await State(login.Id));
            phone.Run("back");
        }

        [Fact]
        public async Task AScannedChallengeAndAnAuthenticationLinkAreAnswered()
        {
            await Registered("bob");
            phone.Run("tap scanqr.png");
            var scanned = await NewRequest("bob", "AUTHENTICATION");
            // Scanning the challenge text on the QR login page opens the pending request with the
            // Login request label.
            Assert.Matches("== SignaturePage\n(.+\n)*label: Login request\n", phone.Run("scan " + scanned.Challenge));
            Assert.Contains("-- alert: ", phone.Run("tap Deny"));
            Assert.Equal("denied", await State(scanned.Id));

            phone.Run("answer OK");
            var linked = await NewRequest("bob", "AUTHENTICATION");
            // The challenge is escaped because it travels as a query value.
            Assert.StartsWith("== SignaturePage", phone.Run($"link https://app.example/authenticate/?challenge={Uri.EscapeDataString(linked.Challenge)}&deeplink-source-app=shop"));
            phone.Run("tap Accept");
            Assert.Equal("accepted", await State(linked.Id));
        }

        [Fact]
        public async Task TheAppAnswersNoScannedTextItCannotSign()
        {
            await Registered("bob");
            await NewUser("mallory");
            // The request belongs to another user: Accept gives an error and the request stays
            // pending.
            var foreign = await NewRequest("mallory", "AUTHENTICATION");
            phone.Run("tap scanqr.png");
            phone.Run("scan " + foreign.Challenge);
            Assert.Contains("-- alert: Error:", phone.Run("tap Accept"));
            Assert.Equal("pending", await State(foreign.Id));

            phone.Run("answer OK");
            phone.Run("tap scanqr.png");
            // Text that is not a code the app knows is refused at once.
            Assert.Contains("-- alert: Error: This QR code is not valid", phone.Run("scan no-code-of-ours"));
        }

        [Fact]
        public async Task GeneralNotificationsAreSignedFromTheToolbarAndRejectedFromAPush()
        {
            await Registered("bob");
            var first = await NewRequest("bob", "NOTIFICATION", "Newsletter", "Subscribe?");
            // A general notification push raises the toolbar count, and tapping the toolbar item
            // opens the notification.
            Assert.Contains("toolbar: Notifications (1)", phone.Run("push GeneralNotificationReceived"));
            Assert.Contains("label: Newsletter\nlabel: Subscribe?", phone.Run("tap Notifications (1)"));
            phone.Run("tap Accept");
            Assert.Equal("accepted", await State(first.Id));

            var second = await NewRequest("bob", "NOTIFICATION", "Terms", "New terms");
            // Back closes it; an opened notification with a challenge goes straight to that
            // notification's page.
            Assert.Contains("label: Terms\nlabel: New terms", Run("back", "push GeneralNotificationOpened challenge=" + second.Challenge));
            phone.Run("tap Reject");
            Assert.Equal("denied", await State(second.Id));
        }

        [Fact]
        public async Task AcceptingAGeneralNotificationChangesThePageOnTheMainThread()
        {
            await Registered("bob");
            var notification = await NewRequest("bob", "NOTIFICATION");
            phone.Run("push GeneralNotificationOpened challenge=" + notification.Challenge);
            var offMain = OffMainThreadChanges();
            phone.Run("tap Accept");
            Assert.Equal("accepted", await State(notification.Id));
            Assert.Empty(offMain);
        }

        [Fact]
        public async Task AGeneralNotificationOpenedOverTheMenuOpensOnePage()
        {
            await Registered("bob");
            phone.Run("tap ic_menu");
            var notification = await NewRequest("bob", "NOTIFICATION", "Terms", "New terms");
            Assert.Contains("label: Terms", phone.Run("push GeneralNotificationOpened challenge=" + notification.Challenge));
            // Exactly one modal page is open after the notification opens over the menu.
            Assert.Equal(1, Platform.MainThread.Invoke(() => phone.App.MainPage.Navigation.ModalStack.Count));
            Run("tap Reject", "back");
        }

        [Fact]
        public async Task SettingsShowFaqAboutAndRegisteredInstancesThatCanBeResetAndDeleted()
        {
            await Registered("bob");
            var menu = phone.Run("tap ic_menu");
            Assert.Contains("button: FAQ\nbutton: About\nbutton: Registered instances", menu);
            var faq = phone.Run("tap FAQ");
            // The first row's text before the separator is taken as a question; tapping it shows
            // its answer.
            var question = Regex.Match(faq, @"row: ([^|\n]+)").Groups[1].Value.Trim();
            Assert.Matches($"label: {Regex.Escape(question)}\nlabel: .+", phone.Run("tap " + question));
            // About lists the name and version labels and a dotted version number.
            Assert.Matches(@"label: Name\nlabel: Version\nlabel: .+\nlabel: \d+(\.\d+)+\n", Run("back", "back", "tap About"));

            // Registered instances lists the licence type, then the user and serial.
            Assert.Contains("row: Fast:Auth:Mobile:Asymmetric | bob (FA000001)", Run("back", "tap Registered instances"));
            var token = (await Admin("/stub/users/bob")).GetProperty("licences")[0].GetProperty("fcm_token").ToString();
            // Resetting the registration token asks for confirmation; afterwards the server holds
            // a new, non-empty token.
            Assert.Contains("[Accept]", phone.Run("menu bob (FA000001) Reset registration token"));
            Assert.Contains("toast: The push notification token was updated.", phone.Run("answer Accept"));
            var newToken = (await Admin("/stub/users/bob")).GetProperty("licences")[0].GetProperty("fcm_token").GetString();
            Assert.False(string.IsNullOrEmpty(newToken));
            Assert.NotEqual(token, newToken);

            // Deleting the TOTP licence removes it from the list and its row from the Codes page.
            Assert.Contains("[Delete]", phone.Run("menu Ixranix (TOTP000002) Delete"));
            Assert.DoesNotContain("TOTP000002", phone.Run("answer Delete"));
            Assert.DoesNotContain("| Ixranix", Run("back", "back", "wait 1.5"));
        }

        [Fact]
        public async Task AnIdleSessionAsksForTheScreenLockAgain()
        {
            await Registered("bob");
            // Two seconds of a fresh session do not bring the screen lock back.
            Assert.DoesNotContain("Screen lock", phone.Run("wait 2"));
            // Sets the private static LastActivity by reflection to one second past
            // SESSION_TIMEOUT, counted in seconds, so the next check sees an idle session and
            // shows the screen lock.
            typeof(Utilities).GetField("LastActivity", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, DateTime.UtcNow.AddSeconds(-Settings.SESSION_TIMEOUT - 1));
            Assert.Contains("-- alert: Screen lock:", phone.Run("wait 2"));
            Assert.DoesNotContain("Screen lock", phone.Run("answer Unlock"));
        }

        [Fact]
        public async Task RegisteringWhileTheServerIsDownTellsTheUser()
        {
            var link = await NewUser("bob");
            LogIn();
            phone.Run("answer Allow");
            // The server stops after login and permission but before the scan. Either error
            // wording is accepted, and the app must stay open.
            await server.StopAsync();
            Assert.Matches("-- alert: Error: Could not (connect|reach the server)", phone.Run("scan " + link));
            Assert.False(phone.Closed);
        }
    }
}
