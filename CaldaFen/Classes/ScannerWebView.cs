/*
 * A WebView subclass that adds no members; its constructor is empty.
 */
using Xamarin.Forms;

namespace CaldaFen.Classes
{
    public class ScannerWebView : WebView
    {
        public ScannerWebView()
        {
        }
   }
}
