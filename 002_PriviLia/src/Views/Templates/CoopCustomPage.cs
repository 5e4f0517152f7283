/*
 * A Xamarin.Forms page base that gives derived pages three Prism DelegateCommand properties for
 * settings, FAQ and back actions, and three bool flags for showing back, menu and FAQ elements.
 * Each flag defaults to false and binds two-way. Every CLR wrapper stores its value through
 * GetValue/SetValue, returns early when the new value equals the current one, and otherwise raises
 * OnPropertyChanged. The constructor keeps the navigation bar only on iOS.
 */
using Xamarin.Forms;
using Prism.Commands;
using ZXing.Net.Mobile.Forms;


namespace PriviLia.Views.Templates
{
    public class CoopCustomPage : ContentPage
    {
        /// <summary>
        /// Set once per instance from the runtime platform; assigning OnAndroid later only changes
        /// the stored flag and notifies bindings, it does not detect the platform again.
        /// </summary>
        bool _onAndroid = Device.RuntimePlatform == Device.Android;
        public bool OnAndroid
        {
            get { return _onAndroid; }
            set
            {
                if (_onAndroid == value)
                    return;
                _onAndroid = value;
                OnPropertyChanged(nameof(OnAndroid));
            }
        }

        /// <summary>
        /// The registered name strings match the wrapper property names, so XAML bindings to
        /// SettingsCommand, FAQCommand and BackCommand resolve to these stores.
        /// </summary>
        public static readonly BindableProperty SettingsCommandProperty =
            BindableProperty.Create("SettingsCommand", typeof(DelegateCommand), typeof(CoopCustomPage));

        public static readonly BindableProperty FAQCommandProperty =
            BindableProperty.Create("FAQCommand", typeof(DelegateCommand), typeof(CoopCustomPage));

        public static readonly BindableProperty BackCommandProperty =
            BindableProperty.Create("BackCommand", typeof(DelegateCommand), typeof(CoopCustomPage));

        
        /// <summary>
        /// TwoWay as the default mode means a binding to ShowBack, ShowMenu or ShowFAQ also writes
        /// changes made on the page back to its source without setting Mode in XAML.
        /// </summary>
        public static readonly BindableProperty ShowBackProperty =
            BindableProperty.Create("ShowBack", typeof(bool), typeof(CoopCustomPage), false, BindingMode.TwoWay);

        public static readonly BindableProperty ShowMenuProperty =
            BindableProperty.Create("ShowMenu", typeof(bool), typeof(CoopCustomPage), false, BindingMode.TwoWay);

        public static readonly BindableProperty ShowFAQProperty =
            BindableProperty.Create("ShowFAQ", typeof(bool), typeof(CoopCustomPage), false, BindingMode.TwoWay);


        public DelegateCommand SettingsCommand
        {
            get { return (DelegateCommand)GetValue(SettingsCommandProperty); }
            set
            {
                // Assigning the same command again, or null when the value is already null,
                // returns here before any store or notification.
                if (object.Equals(SettingsCommand, value))
                    return;

                SetValue(SettingsCommandProperty, value);
                OnPropertyChanged(nameof(SettingsCommand));
            }
        }

        public DelegateCommand FAQCommand
        {
            get { return (DelegateCommand)GetValue(FAQCommandProperty); }
            set
            {
                if (object.Equals(FAQCommand, value))
                    return;

                SetValue(FAQCommandProperty, value);
                OnPropertyChanged(nameof(FAQCommand));
            }
        }

        public DelegateCommand BackCommand
        {
            get { return (DelegateCommand)GetValue(BackCommandProperty); }
            set
            {
                if (object.Equals(BackCommand, value))
                    return;

                SetValue(BackCommandProperty, value);
                OnPropertyChanged(nameof(BackCommand));
            }
        }


        public bool ShowBack
        {
            get { return (bool)GetValue(ShowBackProperty); }
            set
            {
                // Writing the flag's current value, such as false before any binding sets it,
                // returns here with no notification.
                if (ShowBack == value)
                    return;
                SetValue(ShowBackProperty, value);
                OnPropertyChanged(nameof(ShowBack));
            }
        }

        public bool ShowMenu
        {
            get { return (bool)GetValue(ShowMenuProperty); }
            set
            {
                if (ShowMenu == value)
                    return;
                SetValue(ShowMenuProperty, value);
                OnPropertyChanged(nameof(ShowMenu));
            }
        }

        public bool ShowFAQ
        {
            get { return (bool)GetValue(ShowFAQProperty); }
            set
            {
                if (ShowFAQ == value)
                    return;
                SetValue(ShowFAQProperty, value);
                OnPropertyChanged(nameof(ShowFAQ));
            }
        }

        public CoopCustomPage()
        {
            // The argument is true only on iOS, so on Android and every other platform the page
            // has no navigation bar.
            NavigationPage.SetHasNavigationBar(this, Device.RuntimePlatform == Device.iOS);
        }

    }
}
