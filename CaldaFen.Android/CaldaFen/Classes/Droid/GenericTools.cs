using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Essentials;
using CaldaFen.Interfaces;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using System;

namespace CaldaFen.Classes.Droid
{
    public class GenericTools : AndroidTools, IZXing
    {
        #region Public Properties

        /// <summary>
        /// Indicates the specific PlatformToolsID associated with this instance
        /// </summary>
        public override PlatformToolsID PlatformToolsID => PlatformToolsID.Generic;

        /// <summary>
        /// Returns a pre-built MobileBarcodeScanningOptions object ready to be attached to our barcode scanner page
        /// </summary>
        public MobileBarcodeScanningOptions ZXingOptions { get; private set; }
        #endregion

        #region Public Methods

        public override bool Initialise()
        {
            // Initialise ZXing.  This looks for all barcodes that ZXing is capable of decoding; scanning can get to be slow if we narrow the list beyond that
            ZXing.Net.Mobile.Forms.Android.Platform.Init();

            // Camera resolution is picked per session by the method below rather than left to the
            // library default.
            ZXingOptions = new MobileBarcodeScanningOptions {
                CameraResolutionSelector = SelectLowestResolutionMatchingDisplayAspectRatio
            };

            return Initialised = true;
        }

        /// <summary>
        /// Constructs a new ZXing-renderable control for the caller to use as a barcode scanner
        /// </summary>
        /// <param name="responseHandler">A reference to ourselves, to be used as a response target</param>
        /// <returns>A valid ContentPage inheriting object containing a barcode scanner</returns>
        public ContentPage CreateScannerPage(IScanResponseHandler responseHandler)
        {
            // Don't use the predefined options.  For some reason I can't piece together yet, it hates to process case sensitive text at all, while the Windows version of this code can
            // handle all the barcode traffic we've tossed at it that I'm aware of.
            ZXingScannerPage scanPage = new ZXingScannerPage();

			// Scanning stops first so that further results are not raised while the page is
			// closing.
			scanPage.OnScanResult += (result) => {
                scanPage.IsScanning = false;

                // The handler may touch the UI, so it runs on the main thread; the page is closed
                // before the result is processed.
                Device.BeginInvokeOnMainThread(async () => {
                    // Close the panel and process the code result
                    await responseHandler.CloseScannerPage();
                    responseHandler.ProcessScannerResult(result.BarcodeFormat.ToString().Trim(), result.Text);
                });
            };

            // Allow the user to turn the flashlight on or off at will
            scanPage.DefaultOverlayShowFlashButton = true;

            return scanPage;
		}

        /// <summary>
        /// Picks the camera resolution that has the same aspect ratio as our display and whose height comes closest to the display's height.
        /// </summary>
        public CameraResolution SelectLowestResolutionMatchingDisplayAspectRatio(List<CameraResolution> availableResolutions)
        {
            // Stays null if no resolution falls within the aspect tolerance.
            CameraResolution result = null;
            double aspectTolerance = 0.1;
            var displayOrientationHeight = DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Portrait ? DeviceDisplay.MainDisplayInfo.Height : DeviceDisplay.MainDisplayInfo.Width;
            var displayOrientationWidth = DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Portrait ? DeviceDisplay.MainDisplayInfo.Width : DeviceDisplay.MainDisplayInfo.Height;
            // MainDisplayInfo sizes are doubles, so this is not integer division, e.g. 1920 / 1080
            // = 1.778.
            var targetRatio = displayOrientationHeight / displayOrientationWidth;
            var targetHeight = displayOrientationHeight;
            var minDiff = double.MaxValue;

            // Camera width/height is compared with the display's long/short ratio. For a 1920x1080
            // display, 1280x720 and 1920x1080 both pass while 640x480 (1.333) is rejected.
            foreach (var r in availableResolutions.Where(r => Math.Abs((double)r.Width / r.Height - targetRatio) < aspectTolerance))
            {
                // Strict comparison keeps the first of equally close heights. With a target of
                // 1920, 1920x1080 (diff 840) beats 1280x720 (diff 1200).
                if (Math.Abs(r.Height - targetHeight) < minDiff)
                {
                    minDiff = Math.Abs(r.Height - targetHeight);

                    result = r;
                }
            }

            return result;
        }

        /// <summary>
		/// Called by the system (via MainActivity) when the application's OnStart() method is invoked
		/// </summary>
		public override void OnStart()
		{
            // Initialises on first start only; later starts reuse the existing options.
            if (!Initialised)
                Initialise();
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnPause() method is invoked
		/// </summary>
		public override void OnSleep()
		{
		}

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnResume() method is invoked
		/// </summary>
		public override void OnResume()
		{
		}

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnStop() method is invoked
		/// </summary>
		public override void OnStop()
		{
            if (Initialised)
                Shutdown();
        }

		/// <summary>
		/// Called by the system (via MainActivity) when the application's OnDestroy() method is invoked
		/// </summary>
		public override void Shutdown()
		{
        }
        #endregion
    }
}
