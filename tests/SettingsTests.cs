/*
 * Checks settings storage, version ordering and the settings page. Settings are read and written
 * through SettingsPage, and their raw Preferences values are checked as well. Version ordering is
 * checked with VersionInfo alone. The other tests start the app through HostTest without a stored
 * server, which raises the missing-configuration alert. They then fill in the form with commands
 * and read the result back from the output, from the shown elements or from stored settings.
 */
using System.Linq;
using CaldaFen.Classes;
using CaldaFen.Interfaces;
using CaldaFen.Pages;
using Launcher;
using Xamarin.Essentials;
using Xunit;

namespace CaldaFen.Tests
{
    public class SettingsTests : HostTest
    {
        [Fact]
        public void SettingsAreStoredEncryptedAndReadBack()
        {
            // Only built, not started: storing and loading settings needs no running app.
            new Host("Generic", "Test", "device-1", Data);
            SettingsPage.SaveSingleSetting("Server", "scanner.example");
            // The test expects an empty value to leave the earlier one in place, so the load below
            // still gives scanner.example.
            SettingsPage.SaveSingleSetting("Server", "");

            Assert.Equal("scanner.example", SettingsPage.LoadSingleSetting("Server", "none"));
            // The raw Preferences value must not contain the plain text, so it is stored
            // encrypted.
            Assert.DoesNotContain("scanner", Preferences.Get("Server", ""));
            // A key that was never saved gives the default passed in.
            Assert.Equal("none", SettingsPage.LoadSingleSetting("Port", "none"));
        }

        [Fact]
        public void VersionsOrderByTheirNumbersAndIgnoreTheChannel()
        {
            var version = new VersionInfo { Major = 1, Minor = 9, Patch = 9, Build = 99, Channel = "Beta" };

            // Numbers compare as numbers: a minor of 10 is greater than 9, although the text "10"
            // would sort before "9".
            Assert.True(new VersionInfo { Major = 1, Minor = 10 } > version);
            Assert.True(new VersionInfo { Major = 1, Minor = 9, Patch = 9, Build = 100 } > version);
            // The channels differ, Beta against none, yet the versions are equal.
            Assert.Equal(new VersionInfo { Major = 1, Minor = 9, Patch = 9, Build = 99 }, version);
        }

        [Fact]
        public void FirstStartAsksForTheServerAndSaveLoadsIt()
        {
            // Without a stored server, the first start opens the alert.
            Assert.Contains("alert: Configuration Missing", Start());
            string settings = Run("answer OK", "show");
            Assert.Contains("ServerName: EntryCell text=0.0.0.0", settings);
            Assert.Contains("Protocol: Picker selected=HTTPS", settings);
            Assert.Contains("ServerPort: EntryCell text=443", settings);
            Assert.Contains("Channel: Picker selected=Release", settings);
            Assert.Contains("SaveButton: Button disabled", settings);

            // Picking HTTP moves the port to 80, and picking HTTPS moves it back to 443, as long
            // as the port was not typed by hand.
            Run("type ServerName 127.0.0.1", "pick Protocol HTTP");
            Assert.Equal("80", Shown<Xamarin.Forms.EntryCell>("ServerPort").Text);
            Assert.True(Shown<Xamarin.Forms.Button>("SaveButton").IsEnabled);
            Run("pick Protocol HTTPS");
            Assert.Equal("443", Shown<Xamarin.Forms.EntryCell>("ServerPort").Text);
            string browsing = Run("pick Protocol HTTP", $"type ServerPort {WebPort}", "tap SaveButton");

            Assert.Contains($"webview: loaded {Home} 200", browsing);
            Assert.Equal("HTTP", SettingsPage.LoadSingleSetting("Protocol", ""));
            // Quitting and starting again in the same Data folder shows that the saved settings
            // outlast a restart.
            Run("quit");
            string restart = Start();
            Assert.Contains($"webview: loaded {Home} 200", restart);
            Assert.DoesNotContain("alert:", restart);
        }

        [Fact]
        public void StandardPortsAreLeftOutOfTheUrl()
        {
            Start(server: "localhost");
            // Stored after the start, so only the reload that follows uses port 80 with HTTP.
            SettingsPage.SaveSingleSetting("Port", "80");

            // The trailing space in the expected text rules out ":80" after the host.
            Assert.Contains("webview: loaded http://localhost ", Run("tap homeButton"));
        }

        [Fact]
        public void CancelStoresNothing()
        {
            Start();
            Run("answer OK", "type ServerName 127.0.0.1", "tap CancelButton");

            Assert.Equal("", SettingsPage.LoadSingleSetting("Server", ""));
            Assert.Equal("BrowserPage", Xamarin.Forms.Platform.Android.FormsAppCompatActivity.ShownPage.GetType().Name);
        }

        [Theory]
        [InlineData(" ", "alert: ServerName | Must not be blank")]
        [InlineData("127.0.0.1:8000", null)]
        public void InvalidServerNamesAreNotSaved(string name, string alert)
        {
            Start();
            string output = Run("answer OK", $"type ServerName {name}", "tap SaveButton");

            if (alert != null)
                Assert.Contains(alert, output);
            Assert.Equal("SettingsPage", Xamarin.Forms.Platform.Android.FormsAppCompatActivity.ShownPage.GetType().Name);
            Assert.False(Preferences.ContainsKey("Server"));
        }

        [Theory]
        [InlineData("AUTOID", "AUTOID", false)]
        [InlineData("chainway", "Chainway", false)]
        [InlineData("Zebra", "Generic", true)]
        public void TheDevicesMakePicksItsToolsAndInfoListsThem(string manufacturer, string tools, bool camera)
        {
            // Arguments in order: manufacturer, server, channel Beta and device ID android-7.
            Start(manufacturer, "127.0.0.1", "Beta", "android-7");
            string info = Run("tap infoButton");

            Assert.Contains($"alert: Dortanex Scanner | Version 1.0.0 Build 1", info);
            // The channel is listed in lower case, as beta, although it was stored as Beta.
            Assert.Contains($"Manufacturer: {manufacturer} | Model: Test | Platform: Android | OS: Android 11 | Device ID: android-7 | Dortanex Tools: {tools} | Channel: beta", info);
            Assert.Equal(camera, Shown<Xamarin.Forms.ImageButton>("cameraButton").IsVisible);
        }
    }
}
