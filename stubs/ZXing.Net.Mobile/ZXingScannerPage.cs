// Stand-in for the ZXing.Net.Mobile.Forms package (not served): the camera scanner page and its
// options, on the served ZXing.Net. No camera is here: the phone host hands the page what the
// camera read through Scan(text) (a QR code with that text held to the camera: drawn and decoded
// by ZXing.Net with the page's options) or Scan(result), which raise OnScanResult while IsScanning.
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing.Common;
using ZXing.Mobile;
using ZXing.QrCode;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool? TryHarder { get; set; }
        public bool? AutoRotate { get; set; }
        public bool? TryInverted { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            Options = options ?? new MobileBarcodeScanningOptions();
            Content = customOverlay;
        }

        public MobileBarcodeScanningOptions Options { get; }

        public bool IsScanning { get; set; } = true;

        /// <summary>True once the app asked for auto focus.</summary>
        public bool IsAutoFocused { get; private set; }

        public void AutoFocus() => IsAutoFocused = true;

        /// <summary>
        /// What the camera read, as the decoder gives it. Ignored while not scanning or when the
        /// format is not one of the options' PossibleFormats (any format when that list is empty).
        /// </summary>
        public bool Scan(Result result)
        {
            if (!IsScanning || (Options.PossibleFormats.Count > 0 && !Options.PossibleFormats.Contains(result.BarcodeFormat)))
                return false;
            OnScanResult?.Invoke(result);
            return true;
        }

        /// <summary>A QR code holding this text in front of the camera; false when nothing was read.</summary>
        public bool Scan(string text)
        {
            var modules = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0,
                new Dictionary<EncodeHintType, object> { { EncodeHintType.CHARACTER_SET, "UTF-8" }, { EncodeHintType.MARGIN, 4 } });
            const int scale = 4;
            int width = modules.Width * scale, height = modules.Height * scale;
            var pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = modules[x / scale, y / scale] ? (byte)0 : (byte)255;
            // The image is the code alone, drawn rather than photographed: the finder-pattern search
            // meant for photos misses about one code in fifty here, so the decoder reads it as pure.
            var hints = new Dictionary<DecodeHintType, object> { { DecodeHintType.CHARACTER_SET, "UTF-8" }, { DecodeHintType.PURE_BARCODE, true } };
            if (Options.TryHarder == true) hints[DecodeHintType.TRY_HARDER] = true;
            if (Options.PossibleFormats.Count > 0) hints[DecodeHintType.POSSIBLE_FORMATS] = Options.PossibleFormats;
            var image = new BinaryBitmap(new HybridBinarizer(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8)));
            var result = new MultiFormatReader().decode(image, hints);
            return result != null && Scan(result);
        }
    }
}
