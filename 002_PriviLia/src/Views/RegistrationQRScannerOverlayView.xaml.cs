/*
 * Shows localized registration instructions in three labels and makes the second label open a
 * fixed portal registration page when tapped.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegistrationQRScannerOverlayView : ContentView
    {
        /// <summary>
        /// These field initializers run before the constructor body, so they use the
        /// AppResources.Culture set at construction time; later culture changes don't update these
        /// strings.
        /// </summary>
        public string ReadQRLabel1Text = AppResources.ResourceManager.GetString("READ_QR_REGISTER_1", AppResources.Culture);
        public string ReadQRLabel2Text = AppResources.ResourceManager.GetString("READ_QR_REGISTER_2", AppResources.Culture);
        public string ReadQRLabel3Text = AppResources.ResourceManager.GetString("READ_QR_REGISTER_3", AppResources.Culture);
        public string ReadQRLabelText = AppResources.ResourceManager.GetString("READ_QR_REGISTER", AppResources.Culture);
        readonly Uri PORTAL_REG_URL = new Uri("https://portal.example/app/register");

        public RegistrationQRScannerOverlayView()
        {
            // Must come first, because the named labels are created from the XAML here and are
            // null before this call.
            InitializeComponent();
            ReadQRLabel1.Text = ReadQRLabel1Text;
            ReadQRLabel2.Text = ReadQRLabel2Text;
            ReadQRLabel3.Text = ReadQRLabel3Text;

            var tgr = new TapGestureRecognizer();
            tgr.Tapped += (s, e) =>
            {
                Device.OpenUri(PORTAL_REG_URL);
            };
            // Only the second label gets the tap handler.
            ReadQRLabel2.GestureRecognizers.Add(tgr);
        }
    }
}
