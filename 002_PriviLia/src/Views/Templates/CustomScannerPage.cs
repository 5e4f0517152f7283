/*
 * Adds navigation properties to the ZXing scanner page: fixed menu, FAQ and back flags, an
 * OnAndroid flag, and a back command that by default pops the main page's stack.
 */
using ZXing;
using ZXing.Mobile;
using System;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;
using Prism.Commands;

namespace PriviLia.Views.Templates
{
    public class CustomScannerPage : ZXingScannerPage
    {
        /// <summary>
        /// Read once when the page is built; a later set raises PropertyChanged only when the value
        /// actually changes.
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
        /// The default command is a single instance shared by every page that keeps it, and it pops
        /// whatever page is on top of the main page's navigation stack when it runs.
        /// </summary>
        public static readonly BindableProperty BackCommandProperty =
            BindableProperty.Create("BackCommand", typeof(DelegateCommand), typeof(CoopCustomPage),
                new DelegateCommand(
                    () => Application.Current.MainPage.Navigation.PopAsync()
                    )
            );

        /// <summary>
        /// The getter is fixed at false, so the setter stores nothing and raises PropertyChanged
        /// only when given true; ShowFAQ works the same way.
        /// </summary>
        public bool ShowMenu
        {
            get { return false; }
            set
            {
                if (ShowMenu == value)
                    return;  
                OnPropertyChanged(nameof(ShowMenu));
            }
        }

        public bool ShowFAQ
        {
            get { return false; }
            set
            {
                if (ShowFAQ == value)
                    return;
                OnPropertyChanged(nameof(ShowFAQ));
            }
        }

        /// <summary>
        /// Fixed at true: setting false only raises PropertyChanged, and the value read stays true.
        /// </summary>
        public bool ShowBack
        {
            get { return true; }
            set
            {
                if (ShowBack == value)
                    return;
                OnPropertyChanged(nameof(ShowBack));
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

        public CustomScannerPage(MobileBarcodeScanningOptions options, View customOverlay) : base(options, customOverlay)
        {
            NavigationPage.SetHasNavigationBar(this, Device.RuntimePlatform == Device.iOS);
        }
    }

}
