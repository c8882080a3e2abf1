/*
 * Checks how the app's update channel picker and update prompt respond to the channel, guest and
 * version files that each test writes with WriteUpdate. Each test writes those files, starts the
 * app with Start, drives it through text commands passed to Run and RunUntil, and polls with Until
 * before asserting on the returned output or on shown controls. Later writes change what the
 * running app reads: one test replaces the channel list mid-run.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using Android;
using CaldaFen.Classes.Droid;
using CaldaFen.Pages;
using Xamarin.Forms;
using Xunit;

namespace CaldaFen.Tests
{
    public class UpdateTests : HostTest
    {
        /// <summary>
        /// Channel list path, read for the picker and rewritten mid-run by the last test.
        /// </summary>
        const string Channels = "updates.example/Channels.json";

        /// <summary>
        /// Publishes a channel list, a guest list granting Beta only to the Testers group (whose
        /// one member is tester-1) and a Beta version file; the default 1.1.0 Build 7 is newer than
        /// the installed 1.0.0 Build 1.
        /// </summary>
        static void Publish(string channels, string version = "{\"Major\":1,\"Minor\":1,\"Patch\":0,\"Build\":7}")
        {
            WriteUpdate(Channels, channels);
            WriteUpdate("updates.example/Guests.json", "{\"Guests\":[{\"Group\":\"Testers\",\"Channels\":[\"Beta\"],\"Members\":[\"tester-1\"]}]}");
            WriteUpdate("app-updates.example/Beta/Version.json", version);
        }

        /// <summary>
        /// tester-1 belongs to Testers, so it gets Beta besides the two global channels; device-2
        /// gets only Release and Stable, and both keep the published order.
        /// </summary>
        [Theory]
        [InlineData("tester-1", "Release,Beta,Stable")]
        [InlineData("device-2", "Release,Stable")]
        public void ThePickerListsGlobalChannelsAndThoseGrantedToTheDevice(string androidId, string channels)
        {
            Publish("{\"Channels\":[{\"Name\":\"Release\",\"Global\":true},{\"Name\":\"Beta\"},{\"Name\":\"Stable\",\"Global\":true}]}");
            Start(server: "127.0.0.1", androidId: androidId);

            Run("tap settingsButton");
            // Waits for more than one item, since Release alone is what the picker holds without a
            // readable list.
            Until(() => Shown<Picker>("Channel").Items.Count > 1);

            Assert.Contains($"Channel: Picker selected=Release items={channels}\n", Run("show"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not json")]
        public void WithoutAReadableChannelListOnlyReleaseIsOffered(string channels)
        {
            // Null writes no channel file and "not json" writes an unparsable one; both must fall
            // back to Release only.
            if (channels != null)
                WriteUpdate(Channels, channels);
            Start(server: "127.0.0.1");

            Assert.Contains("Channel: Picker selected=Release items=Release\n", Run("tap settingsButton", "show"));
        }

        [Fact]
        public void TheChosenChannelIsSavedAndItsNewerVersionOffered()
        {
            Publish("{\"Channels\":[{\"Name\":\"Release\",\"Global\":true},{\"Name\":\"Beta\",\"Global\":true}]}");
            Start(server: "127.0.0.1");
            Run("tap settingsButton");
            Until(() => Shown<Picker>("Channel").Items.Count > 1);
            // Picking Beta and saving must store the choice and switch the update check to Beta.
            Run("pick Channel Beta", "tap SaveButton");

            Assert.Equal("Beta", SettingsPage.LoadSingleSetting("Channel", ""));
            Until(() => Shown<ImageButton>("updateAvailable").IsVisible);
            // Beta's 1.1.0 Build 7 is compared against the installed 1.0.0 Build 1.
            Assert.Contains("Installed: 1.0.0 Build 1  | Latest: 1.1.0 Build 7", RunUntil("tap updateAvailable", "alert: Dortanex Scanner Update"));
            // The download link is the signed APK under the chosen channel's folder.
            Assert.Contains("browser: https://app-updates.example/Beta/com.example.scannerapp-Signed.apk", RunUntil("answer Download", "browser:"));
        }

        [Fact]
        public void TheSameVersionOffersNoUpdate()
        {
            // Beta publishes 1.0.0 Build 1, equal to the installed version.
            Publish("{\"Channels\":[{\"Name\":\"Beta\",\"Global\":true}]}", "{\"Major\":1,\"Minor\":0,\"Patch\":0,\"Build\":1}");
            Start(server: "127.0.0.1", channel: "Beta");
            Run("wait 1000");

            Assert.False(Shown<ImageButton>("updateAvailable").IsVisible);
        }

        [Fact]
        public void ASuffixOfTheVersionNameIsLeftOutOfTheVersion()
        {
            // Copies the manifest into Data with the version name 1.0.3-rc1; a Patch of 3 shows
            // the -rc1 suffix is dropped.
            string manifest = File.ReadAllText(HostDevice.Manifest);
            HostDevice.Manifest = Path.Combine(Data, "AndroidManifest.xml");
            File.WriteAllText(HostDevice.Manifest, manifest.Replace("\"1.0.0\"", "\"1.0.3-rc1\""));

            Assert.Equal(3, new AppInfo().VersionInfo.Patch);
        }

        [Fact]
        public void AnUnreachableServerOffersTheInstalledVersion()
        {
            // Only Release has a version file; no channel list is written.
            WriteUpdate("app-updates.example/Release/Version.json", "{\"Major\":1,\"Minor\":1,\"Patch\":0,\"Build\":7}");
            Start(server: "127.0.0.1");
            Until(() => Shown<ImageButton>("updateAvailable").IsVisible);
            // Once the button shows, the default proxy points at local port 1, so the next fetch
            // fails and Latest falls back to the installed version.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:1", true);

            Assert.Contains("Installed: 1.0.0 Build 1  | Latest: 1.0.0 Build 1", RunUntil("tap updateAvailable", "alert: Dortanex Scanner Update"));
        }

        [Fact]
        public void AnUpdateCanBeDeclinedAndAChannelNoLongerListedIsReported()
        {
            Publish("{\"Channels\":[{\"Name\":\"Beta\",\"Global\":true}]}");
            Start(server: "127.0.0.1", channel: "Beta");
            Until(() => Shown<ImageButton>("updateAvailable").IsVisible);
            RunUntil("tap updateAvailable", "alert: Dortanex Scanner Update");

            Assert.DoesNotContain("browser:", Run("answer Not now", "wait 500"));
            // The new list drops Beta, so downloading with the saved channel must raise an error.
            WriteUpdate(Channels, "{\"Channels\":[{\"Name\":\"Release\",\"Global\":true}]}");
            RunUntil("tap updateAvailable", "alert: Dortanex Scanner Update");
            Assert.Contains("alert: Error | No such channel \"Beta\" exists", RunUntil("answer Download", "alert: Error"));
        }
    }
}
