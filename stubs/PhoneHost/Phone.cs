// Stands in for the phone a person holds: it starts the app as the phone OS and the app's
// platform project would (device services, push tokens, the device's network), and lets the
// person drive it by typed commands, printing the screen after each.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FastAuthSDK.HTTPClients;
using Prism;
using Plugin.Permissions.Abstractions;
using Prism.Ioc;
using PriviLia;
using PriviLia.Services;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace PhoneHost
{
    public class Phone : IPlatformInitializer, IDisposable
    {
        Func<bool, System.Net.Http.HttpClientHandler> network;

        public App App { get; private set; }
        public Dialogs Dialogs { get; } = new Dialogs();
        public CloseApp CloseApp { get; } = new CloseApp();
        public Message Message { get; } = new Message();
        public NotificationHandler Notifications { get; } = new NotificationHandler();

        /// <summary>The app has closed itself (or the person quit).</summary>
        public bool Closed => CloseApp.Closed;

        /// <summary>Starts the app with its requests going to the given server.</summary>
        public static Phone Start(Uri server)
        {
            Platform.Init();
            var phone = new Phone { network = HttpMessageHandlerFactory.HttpMessageHandlerCtor };
            HttpMessageHandlerFactory.HttpMessageHandlerCtor = allowAnyHTTPSCertificate => new DeviceNetworkHandler(server);
            Platform.Services.Quit = phone.CloseApp.Exit;
            Plugin.Permissions.Permissions.Ask = permission =>
            {
                var answer = new TaskCompletionSource<PermissionStatus>();
                phone.Dialogs.Open("Permission", $"Allow the app to use the {permission}?", new[] { "Allow", "Deny" }, button => answer.TrySetResult(button == "Allow" ? PermissionStatus.Granted : PermissionStatus.Denied));
                return answer.Task;
            };
            phone.App = Platform.MainThread.Invoke(() => new App(phone));
            Platform.Attach(phone.App);
            Platform.MainThread.Invoke(() => phone.App.SendStart());
            phone.WaitIdle();
            return phone;
        }

        /// <summary>
        /// The phone is put away, as when the OS ends the app: the app goes to the background and its
        /// alerts are no longer shown; the network is given back as it was before the phone
        /// started, and the device's clipboard and permissions are cleared.
        /// </summary>
        public void Dispose()
        {
            if (!Closed) CloseApp.Exit();
            if (App != null) Platform.MainThread.Invoke(() => App.SendSleep());
            Dialogs.Close();
            HttpMessageHandlerFactory.HttpMessageHandlerCtor = network;
            Plugin.Permissions.Permissions.Ask = null;
            lock (Plugin.Permissions.Permissions.Status) Plugin.Permissions.Permissions.Status.Clear();
            Plugin.Clipboard.Clipboard.Text = null;
        }

        public void RegisterTypes(IContainerRegistry container)
        {
            var passwordAuth = new PasswordAuth(Dialogs);
            var faceAuth = new FaceAuth();
            var loginService = new LoginService(passwordAuth, faceAuth);
            container.RegisterInstance<ICloseApp>(CloseApp);
            container.RegisterInstance<IPasswordAuth>(passwordAuth);
            container.RegisterInstance<IFaceAuth>(faceAuth);
            container.RegisterInstance<IFirebaseServiceId>(new FirebaseServiceId());
            container.RegisterInstance<INotificationHandler>(Notifications);
            container.RegisterInstance<IMessage>(Message);
            container.RegisterInstance<ILocalize>(new Localize());
            container.RegisterInstance<ILoginService>(loginService);
            container.RegisterSingleton<IIxranixService, IxranixService>();
            container.RegisterSingleton<ISignerService, SignerService>();
            DependencyService.RegisterSingleton<ILoginService>(loginService);
            DependencyService.RegisterSingleton<ILocalize>(new Localize());
        }

        /// <summary>
        /// Waits until the main thread has nothing left to do, no request is on the way, no
        /// background work waits for a thread, and the screen shows no activity indicator (the
        /// app's own sign that it is working) unless it waits for the person to answer an alert.
        /// </summary>
        public void WaitIdle(double seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            bool Working() => DeviceNetworkHandler.InFlight > 0 || ThreadPool.PendingWorkItemCount > 0 || Dialogs.Open().Count == 0 && Platform.MainThread.Invoke(() => CurrentPage() is Page page && Visible(page).Any(s => s.Kind == "busy"));
            do
            {
                Platform.MainThread.WaitIdle(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(seconds));
                while (Working() && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
            }
            while (Working() && clock.Elapsed.TotalSeconds < seconds);
        }

        /// <summary>Runs one typed command, waits for the app to settle, and returns what it said and the screen.</summary>
        public string Run(string line)
        {
            line = line.Trim();
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string said = null;
            switch (command)
            {
                case "screen":
                case "":
                    break;
                case "tap": said = OnMain(() => Tap(rest)); break;
                case "menu": said = OnMain(() => Menu(rest)); break;
                case "type": said = OnMain(() => Type(rest)); break;
                case "answer": said = Dialogs.Answer(rest) ? null : "no open alert has the button " + rest; break;
                case "scan": said = OnMain(() => Scan(rest)); break;
                case "link": said = OnMain(() => { App.SendOnAppLinkRequestReceived(new Uri(rest)); return null; }); break;
                case "push": said = OnMain(() => Push(rest)); break;
                case "sleep": said = OnMain(() => { App.SendSleep(); MessagingCenter.Send(App.MainPage, "EnteredBackground"); return null; }); break;
                case "resume": said = OnMain(() => { App.SendResume(); MessagingCenter.Send(App.MainPage, "EnteredForeground"); return null; }); break;
                case "back": said = OnMain(Back); break;
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture))); break;
                case "quit": CloseApp.Exit(); return "bye";
                default: said = "unknown command: " + command; break;
            }
            WaitIdle();
            return (said == null ? "" : said + "\n") + Screen();
        }

        static string OnMain(Func<string> action)
        {
            try
            {
                return Platform.MainThread.Invoke(action);
            }
            catch (Exception e)
            {
                // An exception thrown by the app's code while it handles the action is caught and
                // returned as text, and the app goes on running; on a phone, an exception left
                // unhandled on the UI thread ends the app.
                return "failed: " + e.Message;
            }
        }

        Page CurrentPage()
        {
            Page page = App.MainPage?.Navigation.ModalStack.LastOrDefault() ?? App.MainPage;
            while (page is NavigationPage navigation && navigation.CurrentPage != null) page = navigation.CurrentPage;
            return page;
        }

        // ---- what is on the screen

        class Shown
        {
            public Element Element;
            public string Kind, Text;
            public List<string> RowTexts;
        }

        IEnumerable<Shown> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible) yield break;
            switch (element)
            {
                case Label label:
                    var text = label.FormattedText?.ToString() ?? label.Text;
                    if (!string.IsNullOrWhiteSpace(text)) yield return new Shown { Element = label, Kind = "label", Text = text.Trim() };
                    yield break;
                case Entry entry:
                    yield return new Shown { Element = entry, Kind = "entry " + (entry.Placeholder ?? entry.StyleId), Text = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text };
                    yield break;
                case Button button:
                    yield return new Shown { Element = button, Kind = button.IsEnabled ? "button" : "button (disabled)", Text = string.IsNullOrEmpty(button.Text) ? (button.ImageSource as FileImageSource)?.File : button.Text };
                    yield break;
                case ImageButton imageButton:
                    yield return new Shown { Element = imageButton, Kind = "button", Text = (imageButton.Source as FileImageSource)?.File ?? imageButton.StyleId };
                    yield break;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning) yield return new Shown { Element = indicator, Kind = "busy", Text = "" };
                    yield break;
                case ListView list:
                    foreach (Cell cell in list.TemplatedItems)
                    {
                        var texts = cell is TextCell textCell
                            ? new List<string> { textCell.Text, textCell.Detail }.Where(t => !string.IsNullOrWhiteSpace(t)).ToList()
                            : cell.LogicalChildren.SelectMany(Visible).Where(s => s.Kind == "label").Select(s => s.Text).ToList();
                        yield return new Shown { Element = cell, Kind = "row", Text = string.Join(" | ", texts), RowTexts = texts };
                    }
                    yield break;
            }
            foreach (var child in element.LogicalChildren.ToList())
                foreach (var shown in Visible(child))
                    yield return shown;
        }

        public string Screen()
        {
            return Platform.MainThread.Invoke(() =>
            {
                var screen = new StringBuilder();
                var page = CurrentPage();
                screen.AppendLine("== " + (page?.Title ?? page?.GetType().Name));
                if (page != null)
                {
                    foreach (var shown in Visible(page)) screen.AppendLine(shown.Kind + ": " + shown.Text);
                    foreach (var item in page.ToolbarItems) screen.AppendLine("toolbar: " + item.Text);
                }
                foreach (var dialog in Dialogs.Open())
                    screen.AppendLine($"-- alert: {dialog.Title}: {dialog.Message} " + string.Join(" ", dialog.Buttons.Select(b => "[" + b + "]")));
                lock (Message.Toasts)
                {
                    foreach (var toast in Message.Toasts) screen.AppendLine("toast: " + toast);
                    Message.Toasts.Clear();
                }
                if (!string.IsNullOrEmpty(Plugin.Clipboard.Clipboard.Text)) screen.AppendLine("clipboard: " + Plugin.Clipboard.Clipboard.Text);
                if (Closed) screen.AppendLine("(the app has closed)");
                return screen.ToString();
            });
        }

        // ---- the person's actions

        string Tap(string text)
        {
            var page = CurrentPage();
            var item = page.ToolbarItems.FirstOrDefault(i => Same(i.Text, text));
            if (item != null)
            {
                ((IMenuItemController)item).Activate();
                return null;
            }
            var shown = Visible(page).ToList();
            var target = shown.FirstOrDefault(s => s.Kind == "button" && Same(s.Text, text))
                ?? shown.FirstOrDefault(s => s.Kind == "row" && s.RowTexts.Any(t => Same(t, text)))
                ?? shown.FirstOrDefault(s => s.Kind == "row" && s.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            switch (target?.Element)
            {
                case Button button:
                    button.SendClicked();
                    return null;
                case ImageButton imageButton:
                    ((IButtonController)imageButton).SendClicked();
                    return null;
                case Cell cell:
                    var list = (ListView)cell.Parent;
                    list.NotifyRowTapped(list.TemplatedItems.IndexOf(cell), cell);
                    return null;
            }
            return "nothing to tap called " + text;
        }

        string Menu(string rest)
        {
            foreach (var row in Visible(CurrentPage()).Where(s => s.Kind == "row"))
                foreach (var text in row.RowTexts.OrderByDescending(t => t.Length))
                    if (rest.StartsWith(text + " ", StringComparison.OrdinalIgnoreCase))
                    {
                        var name = rest.Substring(text.Length + 1).Trim();
                        var action = ((Cell)row.Element).ContextActions.FirstOrDefault(a => Same(a.Text, name));
                        if (action == null) return "the row has no action " + name;
                        ((IMenuItemController)action).Activate();
                        return null;
                    }
            return "no row for " + rest;
        }

        string Type(string rest)
        {
            var entries = Visible(CurrentPage()).Select(s => s.Element).OfType<Entry>()
                .SelectMany(e => new[] { (Key: e.StyleId, Entry: e), (Key: e.Placeholder, Entry: e) })
                .Where(k => !string.IsNullOrEmpty(k.Key) && rest.StartsWith(k.Key + " ", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(k => k.Key.Length);
            foreach (var (key, entry) in entries)
            {
                // The whole text arrives as one assignment, so the entry raises TextChanged at
                // most once, with the final text, where a phone keyboard changes it key by key; it
                // replaces what the entry held, and Completed is raised every time, which on a
                // phone happens only when the person presses the keyboard's return key.
                entry.Text = rest.Substring(key.Length + 1).Trim();
                entry.SendCompleted();
                return null;
            }
            return "no entry for " + rest;
        }

        string Scan(string text)
        {
            if (!(CurrentPage() is ZXingScannerPage scanner)) return "the scanner is not open";
            return scanner.Scan(text) ? null : "the camera read nothing";
        }

        string Push(string rest)
        {
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "push needs a message";
            var data = words.Skip(1).Select(w => w.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "");
            Notifications.Tray.Add(words[0]);
            MessagingCenter.Send(App.MainPage, words[0], data);
            return null;
        }

        string Back()
        {
            var modal = App.MainPage.Navigation.ModalStack.LastOrDefault();
            var top = modal ?? App.MainPage;
            if (top.SendBackButtonPressed()) return null;
            if (modal != null)
            {
                App.MainPage.Navigation.PopModalAsync();
                return null;
            }
            // At the root page, with no modal and nothing handling the press, the app is only
            // marked closed; no sleep is sent here, whereas on Android the activity's pause would
            // send the app OnSleep.
            CloseApp.Exit();
            return null;
        }

        static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
