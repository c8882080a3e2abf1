// Stand-in for ZXing.Net.Mobile(.Forms) (not served here): ZXingScannerPage decodes what the
// device's camera sees (Android.HostDevice.CameraImage) with ZXing.Net while it is shown and
// scanning; SkiaSharp gives the pixels.
using System;
using System.Collections.Generic;
using System.Threading;
using SkiaSharp;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class CameraResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class MobileBarcodeScanningOptions
    {
        public Func<List<CameraResolution>, CameraResolution> CameraResolutionSelector { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public bool IsScanning { get; set; }
        /// <summary>
        /// Only stored: this stub draws no overlay, while the real page's default overlay shows a
        /// flash button when this is true.
        /// </summary>
        public bool DefaultOverlayShowFlashButton { get; set; }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
            new Thread(Scan) { IsBackground = true }.Start();
        }

        protected override void OnDisappearing()
        {
            IsScanning = false;
            base.OnDisappearing();
        }

        void Scan()
        {
            var reader = new BarcodeReaderGeneric();
            while (IsScanning) {
                string image = global::Android.HostDevice.CameraImage;
                using (SKBitmap bitmap = image == null ? null : SKBitmap.Decode(image)?.Copy(SKColorType.Bgra8888)) {
                    Result result = bitmap == null ? null
                        : reader.Decode(new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
                    if (result != null && IsScanning) {
                        OnScanResult?.Invoke(result);
                        return;
                    }
                }
                Thread.Sleep(100);
            }
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init() { }
    }
}
