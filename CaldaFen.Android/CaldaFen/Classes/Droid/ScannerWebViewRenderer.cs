/*
 * Supplies the native Android WebView behind a Xamarin.Forms WebView, turning on JavaScript and
 * DOM storage and attaching a ScannerWebViewClient to it.
 */
using Android.Content;
using Android.Webkit;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace CaldaFen.Classes.Droid
{
    public class ScannerWebViewRenderer : WebViewRenderer
    {
        private Context _context;

        public ScannerWebViewRenderer(Context context) : base(context)
        {
            _context = context;
        }

        protected override global::Android.Webkit.WebView CreateNativeControl()
        {
            // The base renderer builds the WebView, and these settings go on before it is
            // returned, so they are in place before any page loads.
            var webView = base.CreateNativeControl();
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.DomStorageEnabled = true;
            webView.SetWebViewClient(new ScannerWebViewClient());
            return webView;
        }

    }
}
