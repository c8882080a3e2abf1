/*
 * Keeps an Android WebView on the host stored in the Server setting, compared case-insensitively
 * and read afresh for each request.
 */
using Android.Content;
using Android.Webkit;

using CaldaFen;
using CaldaFen.Pages;

using System;

namespace CaldaFen.Classes.Droid
{
    public class ScannerWebViewClient : Android.Webkit.WebViewClient
    {
        public ScannerWebViewClient() : base() { }

        public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
        {
            if (string.Equals(request.Url.Host, SettingsPage.LoadSingleSetting("Server", ""), StringComparison.OrdinalIgnoreCase))
                return null;

            // Requests to any other host get this local 403 page instead of a network response,
            // while returning null above lets the WebView load normally.
            return new WebResourceResponse("text/html", "utf-8", 403, "Browsing to external hosts is forbidden", null, null);
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            return (!string.Equals(request.Url.Host, SettingsPage.LoadSingleSetting("Server", ""), StringComparison.OrdinalIgnoreCase));
        }
    }
}
