/*
 * Drives a page that hosts the configured web app in a WebView and bridges it to native features.
 * Pages talk back by navigating to URLs containing "$$", which are cancelled and run as commands;
 * results return as DOM CustomEvents raised through injected JavaScript. Barcode results arrive
 * through IScanResponseHandler and are sent on as 'BarcodeScanned' events. While the page is
 * shown, a background loop polls for app updates, and during each navigation another loop spins
 * the reload button until Navigated stops it.
 */
using CaldaFen.Classes;
using CaldaFen.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Application = Xamarin.Forms.Application;
using WebView = Xamarin.Forms.WebView;

namespace CaldaFen.Pages {
    [DesignTimeVisible(false)]
    public partial class BrowserPage : ContentPage, IScanResponseHandler {
        readonly List<string> standardPorts = new List<string> { "80", "443" };

        /// <summary>
        /// Held so CloseScannerPage pops only this page and never another one that is on top.
        /// </summary>
        ContentPage scannerPage = null;

        Task updateCheck = null;
        /// <summary>
        /// Non-null exactly while the update loop runs; Appearing uses it as a guard so repeated
        /// appearances don't start a second loop.
        /// </summary>
        CancellationTokenSource appearCanceller = null;
        Task spinner = null;
        /// <summary>
        /// Created on the first navigation and disposed in Navigated; a null spinner with a live
        /// canceller makes the next navigation start a new spin loop.
        /// </summary>
        CancellationTokenSource spinnerCanceller = null;

        public BrowserPage() {
            InitializeComponent();
        }

        private async void ContentPage_Appearing(object sender, EventArgs e) {
            IPlatformTools platformTools = (Application.Current as App).PlatformTools;

            webView.On<Android>().EnableZoomControls(true);

            // Update available checks setup
            if (appearCanceller == null) {
                appearCanceller = new CancellationTokenSource();
                CancellationToken token = appearCanceller.Token;

                updateCheck = Task.Run(async () => {
                    // The token is checked only at the top of each pass, so after cancelling, the
                    // current wait finishes before the loop exits.
                    while (!token.IsCancellationRequested) {
                        bool available = await platformTools.IsUpdateAvailable();
                        // The result comes back off the UI thread, so the view is changed on the
                        // main thread.
                        Device.BeginInvokeOnMainThread(() => {
                            updateAvailable.IsVisible = available;
                        });
                        await Task.Delay(new TimeSpan(0, 20, 0));
                    }
                }, token);
            }

            string server = SettingsPage.LoadSingleSetting("Server", "");
            string port = SettingsPage.LoadSingleSetting("Port", "");
            string protocol = SettingsPage.LoadSingleSetting("Protocol", "https").ToLower();

            // Check for required settings in an event in case something went wrong during settings creation
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(port)) {
                await
                    DisplayAlert(
                        "Configuration Missing",
                        "Please enter the server/port configuration details.",
                        "OK"
                    );
                SettingsButton_Clicked(null, null);
            } else if (webView.Source is UrlWebViewSource && string.IsNullOrEmpty((webView.Source as UrlWebViewSource).Url)) {
                GoHome(protocol, server, port);
            } else if (!(webView.Source is UrlWebViewSource))
                GoHome(protocol, server, port);

            // The scan button appears only when the platform tools also implement IZXing, which
            // CameraButton_Clicked casts to.
            cameraButton.IsVisible = platformTools is IZXing;
        }

        private void ContentPage_Disappearing(object sender, EventArgs e) {
            // Cancelling and clearing here lets the next Appearing start a fresh update loop.
            if (appearCanceller != null) {
                appearCanceller.Cancel();
                appearCanceller.Dispose();

                appearCanceller = null;
                updateCheck = null;
            }
        }

        private void ContentPage_LayoutChanged(object sender, EventArgs e) {
            Rectangle parentBounds = contentPage.Bounds;

            // Re-applies bounds only when the three children no longer fill the page height, so
            // unchanged layouts are not recomputed.
            if (toolbar.Bounds.Height + footer.Bounds.Height + webView.Bounds.Height != contentPage.Bounds.Height) {
                // Toolbar is 40 high at the top, footer 16 at the bottom, the web view fills the
                // rest; for a height of 800 the web view sits at y 40 with height 744 and the
                // footer at y 784.
                AbsoluteLayout.SetLayoutBounds(toolbar, new Rectangle(0, 0, parentBounds.Width, 40));
                AbsoluteLayout.SetLayoutBounds(footer, new Rectangle(0, parentBounds.Height - 16, parentBounds.Width, 16));
                AbsoluteLayout.SetLayoutBounds(webView, new Rectangle(0, 40, parentBounds.Width, parentBounds.Height - 56));
            }
        }

        private async void CameraButton_Clicked(object sender, EventArgs e) {
            IPlatformTools platformTools = (Application.Current as App).PlatformTools;
            await Navigation.PushAsync(scannerPage = (platformTools as IZXing).CreateScannerPage(this));
        }

        private void SettingsButton_Clicked(object sender, EventArgs e) => Navigation.PushAsync(new SettingsPage());

        public void ProcessScannerResult(string codeType, string codeValue) {
            // May be called off the UI thread, and EvaluateJavaScriptAsync must run on the main
            // thread.
            Device.BeginInvokeOnMainThread(async () => {
                string js =
$@"javascript:
try {{
  event = new CustomEvent('BarcodeScanned', {{
    detail: {{
      type: ""{EscapeJavaScriptString(codeType.Trim())}"",
      value: ""{EscapeJavaScriptString(codeValue.Trim())}""
    }}
  }});
  document.dispatchEvent(event);
}} catch(error) {{
  alert('Unexpected Error: ' + error.message);
}}";
                await webView.EvaluateJavaScriptAsync(js);
            });
        }

        private string EscapeJavaScriptString(string value) {
            // Backslashes are doubled first so the backslashes added by later replacements are not
            // doubled again; the line and paragraph separators are escaped so they cannot break
            // the string literal.
            return value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\u2028", "\\u2028")
                .Replace("\u2029", "\\u2029");
        }

        public async Task CloseScannerPage() {
            var stack = Navigation.NavigationStack;
            // Does nothing if another page is on top, leaving scannerPage set.
            if (stack[stack.Count - 1] == scannerPage) {
                await Navigation.PopAsync();
                scannerPage = null;
            }
        }

        public void GoBack() {
            if (webView.CanGoBack)
                webView.GoBack();
        }

        /// <summary>
        /// A null image becomes an empty photo string rather than throwing.
        /// </summary>
        private string ToBase64String(byte[] image) {
            if (image == null)
                return "";

            return Convert.ToBase64String(image);
        }

        private async void WebView_Navigating(object sender, WebNavigatingEventArgs e) {
            string url = e.Url;
            // A "$$" marker means the page is issuing a command, not navigating; the command is
            // the text after the last "$$", so "x$$OpenCamera" runs OpenCamera.
            int separatorIndex = url.IndexOf("$$", StringComparison.Ordinal);
            if (separatorIndex >= 0) {
                e.Cancel = true;
                string command = url.Substring(url.LastIndexOf("$$") + 2);

                IPlatformTools platformTools = (Application.Current as App).PlatformTools;
                if (command == "OpenCamera") {
                    // The auto-reset handle is set when the camera page closes; waiting on it
                    // inside Task.Run keeps the UI thread free while the camera page is shown.
                    using (EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset)) {
                        CameraPage cameraPage = new CameraPage();
                        cameraPage.Disappearing += (sender2, e2) => waitHandle.Set();

                        await Navigation.PushAsync(cameraPage);
                        await Task.Run(() => waitHandle.WaitOne());

                        // Each captured image goes to the page as its own 'TookPhoto' event
                        // carrying base64 data, in capture order.
                        if (cameraPage.Images.Any()) {
                            foreach (byte[] image in cameraPage.Images) {
                                await webView.EvaluateJavaScriptAsync(
$@"javascript:
try {{
    event = new CustomEvent('TookPhoto', {{
        detail: {{
            photo: ""{ToBase64String(image)}""
        }}
    }});
    document.dispatchEvent(event);
}} catch(error) {{
    alert('Unexpected Error: ' + error.message);
}}");
                                await Task.Delay(1);
                            }
                        }
                    }
                }

                // Command URLs, known or not, skip the footer text and spinner because no load
                // takes place.
                return;
            }

            footerLabel.Text = $"Navigating to '{e.Url}'";
            if (spinnerCanceller == null)
                spinnerCanceller = new CancellationTokenSource();
            if (spinner == null) {
                CancellationToken token = spinnerCanceller.Token;
                // Rotates the reload button 1 degree about every 5 ms, wrapping at 360, until
                // Navigated cancels the token.
                spinner = Task.Run(async () => {
                    while (!token.IsCancellationRequested) {
                        Device.BeginInvokeOnMainThread(() => {
                            double rotation = reloadButton.Rotation + 1;
                            rotation %= 360.0;
                            reloadButton.Rotation = rotation;
                        });
                        await Task.Delay(5);
                    }
                }, token);
            }
        }

        private async void WebView_Navigated(object sender, WebNavigatedEventArgs e) {
            // Pages that define EnableScannerFeatures get it called after each load; other pages
            // are left as they are.
            await webView.EvaluateJavaScriptAsync(
@"javascript:
try {
    if(typeof EnableScannerFeatures === 'function')
        EnableScannerFeatures();
} catch(error) {
    alert('Unexpected Error: ' + error.message);
}"
);
            footerLabel.Text = "Done";
            // Stops and clears the spinner so the next Navigating starts a new one.
            if (spinnerCanceller != null) {
                spinnerCanceller.Cancel();
                spinnerCanceller.Dispose();

                spinnerCanceller = null;
                spinner = null;
            }
            Device.BeginInvokeOnMainThread(() => {
                reloadButton.Rotation = 0;
            });
        }

        private void GoHome(string protocol, string server, string port) {
            string url = $"{protocol}://{server}{(standardPorts.Contains(port) ? "" : ":" + port)}";
            // Reuses an existing URL source by setting its Url, and creates one only when none is
            // set.
            if (!(webView.Source is UrlWebViewSource))
                webView.Source = new UrlWebViewSource { Url = url };
            else
                (webView.Source as UrlWebViewSource).Url = url;
        }

        private void HomeButton_Clicked(object sender, EventArgs e) {
            GoHome(
                SettingsPage.LoadSingleSetting("Protocol", "https").ToLower(),
                SettingsPage.LoadSingleSetting("Server", ""),
                SettingsPage.LoadSingleSetting("Port", "")
            );
        }

        /// <summary>
        /// Reads settings and device details each time it is shown, so the dialog reflects changes
        /// made in settings.
        /// </summary>
        private void InfoButton_Clicked(object sender, EventArgs e) => Device.BeginInvokeOnMainThread(async () => {
            string channelName = SettingsPage.LoadSingleSetting("Channel", "Release").ToLower();

            IPlatformTools platformTools = (Application.Current as App).PlatformTools;
            await
                DisplayAlert(
                    "Dortanex Scanner",
                    $@"
Version {platformTools.AppInfo.VersionInfo}

Manufacturer: {platformTools.HardwareVendor}
Model: {platformTools.HardwareModel}
Platform: {platformTools.CurrentPlatformName}
OS: {platformTools.CurrentOS}
Device ID: {platformTools.DeviceID}
Dortanex Tools: {platformTools.PlatformToolsID}
{(channelName.Equals("release") ? "" : "Channel: " + channelName)}".Trim(),
                    "OK"
                );
        });

        private void UpdateAvailable_Clicked(object sender, EventArgs e) {
            bool userCanUpdate = true;
            // Not lowercased here, because it must match a channel name exactly in the Find below.
            string channelName = SettingsPage.LoadSingleSetting("Channel", "Release");

            Device.BeginInvokeOnMainThread(async () => {
                IPlatformTools platformTools = (Application.Current as App).PlatformTools;
                string installedVersion = platformTools.AppInfo.VersionInfo.ToString();
                VersionInfo version = await platformTools.GetUpdateVersionInfo();
                string message =
                    $@"
A newer version of Dortanex Scanner is available.
Installed: {installedVersion}
Latest: {version}";

                if (userCanUpdate) {
                    if (await DisplayAlert("Dortanex Scanner Update", message.Trim(), "Download", "Not now")) {
                        List<VersionChannel> versionChannels = await platformTools.GetVersionChannels();
                        // On a match the browser opens the channel's APK link; with no match, an
                        // error names the channel that was looked up.
                        if (versionChannels.Find(c => c.Name.Equals(channelName)) is VersionChannel channel) {
                            await Browser.OpenAsync(new Uri(channel.APK), BrowserLaunchMode.SystemPreferred);
                            return;
                        }
                        await DisplayAlert("Error", $"No such channel \"{channelName}\" exists", "OK");
                    }
                } else
                    await DisplayAlert("Dortanex Scanner Update", message + "\r\n\r\nPlease notify your system administrator to download and install the latest version.".Trim(), "OK");
            });
        }

        /// <summary>
        /// Reload raises Navigating and Navigated again, so the footer and spinner update as for
        /// any load.
        /// </summary>
        private void ReloadButton_Clicked(object sender, EventArgs e) => webView.Reload();
    }
}
