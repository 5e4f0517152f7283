// The Scandit barcode SDK is not available to this project, so this page has no camera view of
// its own: it stands in for the Scandit scanner page and hands each scanned text to its
// IScannerDelegate as a QR code. The scanner code of the view models takes the ZXing branch, so
// the app does not reach this page today.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PriviLia.Views
{
    public class ScanditScannerPage : ContentPage
    {
        private readonly IScannerDelegate _scannerDelegate;

        public bool IsScanning { get; set; } = true;

        public ScanditScannerPage(IScannerDelegate scannerDelegate)
        {
            _scannerDelegate = scannerDelegate;
        }

        /// <summary>
        /// Like the ZXing scanner, only the first result is handed on: scanning stops before the
        /// delegate is called.
        /// </summary>
        public Task Scan(string code)
        {
            if (!IsScanning || string.IsNullOrEmpty(code))
            {
                return Task.CompletedTask;
            }
            IsScanning = false;
            return _scannerDelegate.DidScan("QR", code);
        }
    }
}
