namespace PriviLia.Helpers
{
    /// <summary>
    /// Be sure to use license key for your App-Identitifier. Using an invalid license 
    /// key will result in camera preview shown, but no detection taking place. Visit
    /// http://portal.scandit.com/ to retrieve your free license key.
    /// 
    /// Documentation for barcode symbologies see 
    /// http://www.barcodefaq.com/1d/
    /// http://www.barcodefaq.com/2d/
    /// </summary>
    public class ScanditSettings
    {
        /// <summary>
        /// Every linear symbology is off and only SYMBOL_QR below is on, so any other code type
        /// needs its flag turned on here.
        /// </summary>
        public const bool SYMBOL_EAN13 = false;
        public const bool SYMBOL_UPCA = false;
        /// <summary>
        /// Two- and five-digit add-ons extend EAN and UPC codes, which are themselves off, so these
        /// flags have nothing to attach to.
        /// </summary>
        public const bool SYMBOL_TWO_DIGIT_ADDON = false;
        public const bool SYMBOL_FIVE_DIGIT_ADDON = false;
        public const bool SYMBOL_CODE11 = false;
        public const bool SYMBOL_CODE25 = false;
        public const bool SYMBOL_CODE32 = false;
        public const bool SYMBOL_CODE39 = false;
        public const bool SYMBOL_CODE93 = false;
        public const bool SYMBOL_CODE128 = false;
        public const bool SYMBOL_INTERLEAVED_2Of5 = false;
        public const bool SYMBOL_MSI_PLESSEY = false;
        public const bool SYMBOL_GS1_DATABAR = false;
        public const bool SYMBOL_GS1_DATABAR_EXPANDED = false;
        public const bool SYMBOL_GS1_DATABAR_LIMITED = false;

        public const bool SYMBOL_CODABAR = false;

        public const bool SYMBOL_QR = true; // only activate QRCode in our application
        /// <summary>
        /// The other 2D symbologies stay off, alongside the linear ones.
        /// </summary>
        public const bool SYMBOL_DATA_MATRIX = false;
        public const bool SYMBOL_PDF417 = false;
        public const bool SYMBOL_MICRO_PDF417 = false;
        public const bool SYMBOL_AZTEC = false;
        public const bool SYMBOL_MAXICODE = false;
        public const bool SYMBOL_RM4SCC = false;
        public const bool SYMBOL_KIX = false;
        public const bool SYMBOL_DOT_CODE = false;
        /// <summary>
        /// Micro QR is a separate symbology from QR and stays off, so Micro QR codes are not read.
        /// </summary>
        public const bool SYMBOL_MICRO_QR = false;

        /// <summary>
        /// Use these parameters to adapt the scan area to the size of your barcode. 
        /// By reducing the size of the scan area, you further improve image processing speed as 
        /// the library just processes image data from this area. 
        /// Video visualization of the scan area is purely optional and should just give the user a better user experience.
        /// If some % is given, I will use these to determine the scan area size, otherwise it will be the entire preview visible 
        /// on screen (probably everything up to tool/button bars).
        /// </summary>
        public const bool RESTRICT_SCANNER_AREA_ENABLED = false;
        /// <summary>
        /// These are fractions of the preview size, so 0.9 is 90 percent of the width and height.
        /// Per the note above, they apply only while restricting is enabled.
        /// </summary>
        public const float SCANNER_FRAME_WIDTH = 0.9f;
        public const float SCANNER_FRAME_HEIGHT = 0.9f;

        /// <summary>
        /// Here you specify how many barcodes shall be retrieved within each frame.
        /// </summary>
        public const int MAX_NUMBER_OF_CODES_PER_FRAME = 1;

        /// <summary>
        /// Set to true if you want to use high density mode.
        /// High density mode is used to get better results for very high density codes (codes are packed closely on a small area).
        /// Setting this to true can result in a performance drop.
        /// </summary>
        public const bool HIGH_DENSITY_MODE_ENABLED = false;

        /// <summary>
        /// Set to true if you want to use matrix scan mode.
        /// Matrix scan is an approach where many barcodes (tens, hundreds, ...)
        /// placed on a rectangular area are scanned and recognized at the same time.
        /// For example, this is quite helpful for supporting developers with a large
        /// amount of barcodes packed closely together in a box.
        /// </summary>
        public const bool MATRIX_SCAN_ENABLED = false;

        /// <summary>
        /// audio feedback
        /// </summary>
        public const bool BEEP_ENABLED = false;
        public const bool VIBRATE_ENABLED = false;

        /// <summary>
        /// Use flash/torch to see barcodes better in low light.
        /// </summary>
        public const bool TORCH_ENABLED = false;

        public const bool CAMERA_SWITCH_VISIBLE = false;
    }
}
