// Stands in for the phone OS and the app's Android platform project (what Forms.Init and the page
// renderers do there): Xamarin.Forms' platform services on one main thread (RuntimePlatform
// Android), the device's screen facts (Device.Info), the system resources that Application asks
// DependencyService for, and pages marked as shown so their alerts go out.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    public static class Platform
    {
        public static MainThread MainThread { get; private set; }

        public static PlatformServices Services { get; private set; }

        /// <summary>Once per process, before any Forms object is made.</summary>
        public static void Init()
        {
            if (MainThread != null) return;
            MainThread = new MainThread();
            Services = new PlatformServices(MainThread);
            Device.PlatformServices = Services;
            Device.Info = new PhoneDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }

        /// <summary>
        /// Marks the app's pages as shown, now and as they come (a renderer does this on a phone),
        /// so that alerts and action sheets of a page are sent to the host.
        /// </summary>
        public static void Attach(Application app)
        {
            MainThread.Invoke(() =>
            {
                app.DescendantAdded += (s, e) => Show(e.Element);
                app.ModalPushing += (s, e) => Show(e.Modal);
                if (app.MainPage != null)
                    foreach (var page in new[] { app.MainPage }.Concat(app.MainPage.Navigation.ModalStack)) Show(page);
            });
        }

        static void Show(Element element)
        {
            if (element is VisualElement visual) visual.IsPlatformEnabled = true;
            foreach (var child in element.LogicalChildren) Show(child);
        }
    }

    public class PlatformServices : IPlatformServices
    {
        static readonly HttpClient Http = new HttpClient();
        readonly MainThread _mainThread;

        public PlatformServices(MainThread mainThread) => _mainThread = mainThread;

        /// <summary>What Application.Quit does (the phone closes the app); the host may replace it.</summary>
        public Action Quit { get; set; } = () => Environment.Exit(0);

        /// <summary>Where Device.OpenUri goes (the phone's browser); the host may replace it.</summary>
        public Action<Uri> OpenUri { get; set; } = uri => Console.WriteLine("[open] " + uri);

        public bool IsInvokeRequired => !_mainThread.IsCurrent;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => _mainThread.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => _mainThread.StartTimer(interval, callback);

        public Ticker CreateTicker() => new MainThreadTicker(_mainThread);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        /// <summary>Android's text sizes in scaled pixels.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on this phone stand-in.");

        public void OpenUriAction(Uri uri) => OpenUri(uri);

        public void QuitApplication() => Quit();

        /// <summary>No native views are drawn here, so nothing takes room.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);

        class MainThreadTicker : Ticker
        {
            readonly MainThread _mainThread;
            Timer _timer;

            public MainThreadTicker(MainThread mainThread) => _mainThread = mainThread;

            protected override void EnableTimer()
            {
                _timer = new Timer(_ => _mainThread.Post(() => SendSignals()), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }

    /// <summary>A 1080x1920 phone screen at 2.625 pixels per unit, held upright.</summary>
    class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 1920 / ScalingFactor);

        public override double ScalingFactor => 2.625;
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
