using System;
using System.Collections.Generic;
using Android.Content;
using Xamarin.Forms;
using Xunit;

namespace CaldaFen.Tests
{
    public class BrowserTests : HostTest
    {
        const string Chainway = "com.scanner.broadcast";

        static string Scanned(string type, string value) => $"event = new CustomEvent('BarcodeScanned', {{ detail: {{ type: \"{type}\", value: \"{value}\" }} }});";

        [Fact]
        public void ALoadShowsItsProgressThenDone()
        {
            Start(server: "127.0.0.1");
            Label footer = Shown<Label>("footerLabel");
            ImageButton reload = Shown<ImageButton>("reloadButton");
            var texts = new List<string>();
            double turned = 0;
            footer.PropertyChanged += (s, e) => { if (e.PropertyName == "Text") texts.Add(footer.Text); };
            reload.PropertyChanged += (s, e) => turned = Math.Max(turned, reload.Rotation);

            string output = Run($"navigate {Home}/slow");

            Assert.Equal(new[] { $"Navigating to '{Home}/slow'", "Done" }, texts);
            Assert.True(turned > 0);
            Assert.Equal(0, reload.Rotation);
            Assert.Matches("webview: loaded .*/slow 200 OK\\s+webview: script .*EnableScannerFeatures\\(\\)", output);
        }

        [Fact]
        public void HomeReloadAndBackMoveThroughThePages()
        {
            Start(server: "127.0.0.1");

            Assert.Contains($"webview: loaded {Home} 200", Run($"navigate {Home}/two", "back"));
            Assert.Contains($"webview: loaded {Home} 200", Run("tap reloadButton"));
            Assert.Contains($"webview: loaded {Home} 200", Run($"navigate {Home}/two", "tap homeButton"));
        }

        [Fact]
        public void OnlyTheConfiguredServerIsBrowsed()
        {
            Start(server: "127.0.0.1");

            Assert.Contains("webview: stayed, not loading http://other.example/", Run("navigate http://other.example/"));
            Assert.Contains("webview: stayed, not loading data:text/html,hi", Run("navigate data:text/html,hi"));
            Run("tap settingsButton", "type ServerName localhost", "tap SaveButton");
            Assert.Contains($"webview: loaded {Home} 403 Browsing to external hosts is forbidden", Run("tap reloadButton"));
            Assert.Contains($"webview: loaded http://localhost:{WebPort} 200", Run("tap homeButton"));
        }

        [Fact]
        public void HandheldScansReachTheRootPageWhileTheReceiverIsRegistered()
        {
            Start("Chainway", "127.0.0.1");
            string scan = $"broadcast {Chainway} SCAN_STATE=success CODE_TYPE=QR data=ABC-123";

            Assert.Contains(Scanned("QR", "ABC-123"), Run(scan));
            Assert.DoesNotContain("BarcodeScanned", Run($"broadcast {Chainway} SCAN_STATE=failure CODE_TYPE=QR data=ABC-123"));
            Assert.Contains(Scanned("QR", "ABC-123"), Run("tap settingsButton", scan));
            Assert.DoesNotContain("BarcodeScanned", Run("back", "pause", scan));
            Assert.Contains(Scanned("QR", "ABC-123"), Run("resume", scan));
        }

        [Theory]
        [InlineData("AUTOID", true)]
        [InlineData("Generic", false)]
        public void AutoIdScansAreReceivedOnlyOnAutoIdDevices(string manufacturer, bool received)
        {
            Start(manufacturer, "127.0.0.1");
            string output = Run("broadcast com.android.server.scannerservice.broadcast codetype=EAN13 scannerdata=4006381333931",
                $"broadcast {Chainway} SCAN_STATE=success CODE_TYPE=QR data=ABC-123");

            Assert.Equal(received, output.Contains(Scanned("EAN13", "4006381333931")));
            Assert.DoesNotContain("QR", output);
        }

        [Fact]
        public void ScannedValuesAreTrimmedAndEscaped()
        {
            Start("Chainway", "127.0.0.1");
            Android.App.Application.Context.SendBroadcast(new Intent(Chainway)
                .PutExtra("SCAN_STATE", "success").PutExtra("CODE_TYPE", "QR").PutExtra("data", "a\"b\\c\r\nd\u2028e  "));

            Assert.Contains(Scanned("QR", "a\\\"b\\\\c\\r\\nd\\u2028e"), Run("wait 100"));
        }
    }
}
