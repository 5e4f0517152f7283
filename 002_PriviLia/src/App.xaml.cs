/*
 * Sets up the Prism application: it registers the pages for navigation, prepares shared state in
 * the application property dictionary, and opens the registered devices page. It also handles app
 * links. When one arrives, it makes sure a stored nine-digit application PIN exists, checks the
 * login state, and only then passes the link on. The "challenges" list created at startup is
 * emptied each time the app goes to sleep, and the foreground flag is updated as the app starts,
 * resumes and sleeps.
 */
using System;
using Prism;
using Prism.Ioc;
using Prism.Unity;
using PriviLia.ViewModels;
using PriviLia.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PriviLia.Helpers;
using System.Collections;
using System.Collections.Generic;
using FastAuthSDK.i18n;
using Xamarin.Essentials;
using Plugin.Multilingual;
using System.Security.Cryptography;
using PriviLia.Services;

namespace PriviLia
{
    public partial class App : PrismApplication
    {
        const bool onInitialized = false;
        public bool isRunningForeground;
        public App() : this(null) { }

        public LaunchMethod launchMethod = LaunchMethod.MANUAL;

        public App(IPlatformInitializer initializer) : base(initializer) { }

        protected override async void OnInitialized()
        {
            // The culture is set before any localized resource is read, so that the error text
            // copied below is in the device language.
            AppResources.Culture = CrossMultilingual.Current.DeviceCultureInfo;
            InitializeComponent();

            // Removes leftover key generation and signing flags so a new session does not start in
            // those states.
            App.Current.Properties.Remove("GeneratingKeyPair");
            App.Current.Properties.Remove("isSigning");


            App.Current.Properties["isRegistering"] = false;
            // OnSleep casts this entry to IList and clears it, so it must be set here before the
            // app can sleep.
            App.Current.Properties["challenges"] = new ArrayList();

            Utilities.setLoggedIn(false);

            Utilities.checkPandingsPeriodically();

            Strings.SignatureErrors[Strings.SignatureErrorKeys.CHALLENGE_NOT_FOUND_OR_SIGNED] = AppResources.CHALLENGE_NOT_FOUND_OR_SIGNED;


            // The path starts with "/", so Prism replaces the whole navigation stack rather than
            // pushing onto it.
            await NavigationService.NavigateAsync("/NavigationPage/RegisteredDevicesPage");

        }

        //entrará acá cuando la app se abra por applinks por ios
        public void OnAppLinkRequestReceivediOS(Uri uri)
        {
            // The iOS app link entry point reuses the shared handler.
            OnAppLinkRequestReceived(uri);
        }
        protected override async void OnAppLinkRequestReceived(Uri uri)
        {
            // A PIN is generated only when none is stored, so an existing PIN is kept. "D9" pads
            // it to nine digits, for example 42 becomes "000000042".
            if (string.IsNullOrEmpty(Settings.ApplicationPIN))
            {
                Settings.ApplicationPIN = GenerateRandomPin().ToString("D9");

            }
            ILoginService loginService = DependencyService.Get<ILoginService>();
            await loginService.CurrentLoginAsync();
            // The link is handled only when the user is logged in and no custom PIN is enabled. In
            // every other case the link is ignored.
            if (loginService.IsLoggedIn == true)
            {
                if (!loginService.IsCustomPinEnabledAsync())
                {
                    Utilities.HandleAppLinkRequest(uri, NavigationService);
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        Utilities.ResetSession();
                        MessagingCenter.Send(Current.MainPage, "EnteredForeground");
                    }
                }
            }

        }

        static int GenerateRandomPin()
        {
            // This uses rejection sampling to avoid modulo bias. uint.MaxValue % 999999999 is
            // 294967299, so limit is 3999999996. Accepted values cover exactly four full cycles of
            // the range, and the result falls in 0 to 999999998.
            const uint range = 999999999u;
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            byte[] buffer = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                uint value;
                do
                {
                    rng.GetBytes(buffer);
                    value = BitConverter.ToUInt32(buffer, 0);
                }
                while (value >= limit);
                return (int)(value % range);
            }
        }

        protected override void RegisterTypes(IContainerRegistry container)
        {
            container.RegisterForNavigation<NavigationPage>();
            container.RegisterForNavigation<FAQPage>();
            container.RegisterForNavigation<RegisteredDevicesPage>();
            container.RegisterForNavigation<RegistrationPage>();
            container.RegisterForNavigation<FAQDetailPage>();
            container.RegisterForNavigation<PINCodePage>();
            container.RegisterForNavigation<SettingsPage>();
            container.RegisterForNavigation<AboutPage>();
            container.RegisterForNavigation<RegisteredInstancesPage>();
            container.RegisterForNavigation<ErrorPage>();
            container.RegisterForNavigation<SignaturePage>();
            container.RegisterForNavigation<GeneralNotificationsPage>();

        }


        protected override void OnStart()
        {
            base.OnStart();
            isRunningForeground = true;

        }


        protected override void OnResume()
        {
            isRunningForeground = true;

        }

        /// <summary>
        /// Pending challenges are discarded when the app goes to the background.
        /// </summary>
        protected override void OnSleep()
        {
            isRunningForeground = false;
            ((IList)App.Current.Properties["challenges"]).Clear();

        }



    }
}
