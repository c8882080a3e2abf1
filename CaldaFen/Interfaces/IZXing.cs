/*
 * Supplies ZXing scanning options and builds a scanner page that reports scans to the given
 * handler.
 */
using Xamarin.Forms;
using ZXing.Mobile;

namespace CaldaFen.Interfaces
{
    public interface IZXing
    {
        public MobileBarcodeScanningOptions ZXingOptions { get;  }
        public ContentPage CreateScannerPage(IScanResponseHandler responseHandler);
    }
}
