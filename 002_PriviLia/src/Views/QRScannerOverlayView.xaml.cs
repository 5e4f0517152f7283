using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    /// <summary>
    /// Overlay of the login scanner (the registration one is RegistrationQRScannerOverlayView).
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QRScannerOverlayView : ContentView
    {
        public string ReadQRLabelText = AppResources.ResourceManager.GetString("READ_QR_LOGIN", AppResources.Culture);

        public QRScannerOverlayView()
        {
            InitializeComponent();
            ReadQRLabel.Text = ReadQRLabelText;
        }
    }
}
