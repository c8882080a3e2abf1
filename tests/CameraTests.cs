/*
 * Checks the app's camera features end to end by starting it through HostTest with a PNG file
 * standing for what the device's camera sees, then sending commands and reading what it prints.
 * Image writes that PNG into the test's Data folder, either plain white or carrying a barcode that
 * ZXing draws, so a test can decide whether the scanner finds anything. The tests look for page
 * changes, BarcodeScanned events, shutter sounds and base64 photos in the output. They also change
 * HostDevice values between commands to alter the next shot. The last test calls the resolution
 * selector of GenericTools directly, without a host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Android;
using CaldaFen.Classes.Droid;
using SkiaSharp;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms.Platform.Android;
using ZXing;
using ZXing.Mobile;
using Xunit;

namespace CaldaFen.Tests
{
    public class CameraTests : HostTest
    {
        /// <summary>A PNG the camera can see: white, with a barcode of the text when a format is given.</summary>
        string Image(int width, int height, BarcodeFormat? format = null, string text = null)
        {
            // Bgra8888 gives 4 bytes per pixel, which the raw byte copy below relies on matching
            // the writer's pixel data, with no more pixels than width × height.
            using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888));
            bitmap.Erase(SKColors.White);
            if (format != null) {
                var pixels = new BarcodeWriterPixelData { Format = format.Value, Options = new ZXing.Common.EncodingOptions { Width = width, Height = height } }.Write(text);
                Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            }
            // A new GUID per file keeps several images made in one test apart.
            string file = Path.Combine(Data, $"{Guid.NewGuid()}.png");
            File.WriteAllBytes(file, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            return file;
        }

        [Fact]
        public void ABarcodeTheCameraSeesIsSentToThePage()
        {
            // The host is given the file's path as its camera image; the scanner stub reads it
            // through HostDevice.CameraImage.
            Start(server: "127.0.0.1", camera: Image(400, 400, BarcodeFormat.QR_CODE, "Item 42"));

            // The scanner decodes on its own background thread every 100 ms, so the test keeps
            // pumping the host until the event appears or five seconds pass.
            string output = RunUntil("tap cameraButton", "BarcodeScanned");

            Assert.Contains("page: ZXingScannerPage", output);
            Assert.Contains("type: \"QR_CODE\", value: \"Item 42\"", output);
            // The test expects the scanner page to be closed after the scan, leaving the browser
            // on top.
            Assert.Equal("BrowserPage", FormsAppCompatActivity.ShownPage.GetType().Name);
        }

        [Fact]
        public void AnImageWithoutABarcodeSendsNothingAndBackClosesTheScanner()
        {
            Start(server: "127.0.0.1", camera: Image(400, 400));
            // Waiting 500 ms gives the scanner several 100 ms tries on the blank image before back
            // closes it.
            string output = Run("tap cameraButton", "wait 500", "back");

            Assert.DoesNotContain("BarcodeScanned", output);
            // EndsWith makes BrowserPage the last page printed, so nothing reopened the scanner
            // after back.
            Assert.EndsWith("page: BrowserPage\n", output);
        }

        [Fact]
        public void PhotosAreTurnedUprightAndSentWhenTheCameraPageCloses()
        {
            // A 640×480 landscape image, while the HostTest constructor sets CameraRotation to 90
            // for every test.
            Start(server: "127.0.0.1", camera: Image(640, 480));
            Assert.Contains("page: CameraPage", Run($"navigate {Home}/form$$OpenCamera"));

            // The first shot plays the shutter sound; the second, with notification volume 0 and
            // rotation 0, must be silent and stay landscape.
            Assert.Contains("sound: ShutterClick", Run("tap snapshot"));
            HostDevice.NotificationVolume = 0;
            HostDevice.CameraRotation = 0;
            Assert.DoesNotContain("sound:", Run("tap snapshot"));
            HostDevice.NotificationVolume = 5;
            // Photos are sent only once the camera page closes, so the test keeps pumping until
            // two TookPhoto events are seen.
            string sent = Run("back");
            Until(() => Regex.Matches(sent += Take(), "TookPhoto").Count == 2);
            List<string> photos = Regex.Matches(sent, "photo: \"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();

            Assert.Equal(2, photos.Count);
            using SKBitmap photo = SKBitmap.Decode(Convert.FromBase64String(photos[0]));
            // The first shot was taken at rotation 90, so 640×480 is turned upright to 480×640.
            Assert.Equal((480, 640), (photo.Width, photo.Height));
            using SKBitmap unturned = SKBitmap.Decode(Convert.FromBase64String(photos[1]));
            // The second shot, at rotation 0, keeps 640×480, and its white corner pixel shows the
            // image content comes through.
            Assert.Equal((640, 480, SKColors.White), (unturned.Width, unturned.Height, unturned.GetPixel(2, 2)));
        }

        [Fact]
        public void WithoutACameraTheCameraPageClosesAndSendsNothing()
        {
            Start(server: "127.0.0.1");
            // No camera image is given, so the camera page is expected to open and close again at
            // once.
            string output = Run($"navigate {Home}/form$$OpenCamera", "wait 300");

            Assert.Contains("page: CameraPage\npage: BrowserPage\n", output);
            Assert.DoesNotContain("TookPhoto", output);
        }

        [Fact]
        public void OneFlashButtonAtATimeIsSelected()
        {
            Start(server: "127.0.0.1", camera: Image(64, 48));
            // flashOff is tapped once first, so the next tap checks that tapping an already
            // selected button leaves it selected.
            Run($"navigate {Home}/form$$OpenCamera", "tap flashOff");
            string off = Run("tap flashOff", "show");

            Assert.Equal(CameraFlashMode.Off, Shown<CameraView>("cameraView").FlashMode);
            Assert.Contains("flashOff: ImageButton icon=CaldaFen.Icons.Dark.camera.flash.off.selected.png", off);
            Assert.Contains("flashAuto: ImageButton icon=CaldaFen.Icons.Dark.camera.flash.auto.png", off);
            string on = Run("tap flashOn", "show");
            Assert.Contains("flashOn: ImageButton icon=CaldaFen.Icons.Dark.camera.flash.on.selected.png", on);
            Assert.Contains("flashOff: ImageButton icon=CaldaFen.Icons.Dark.camera.flash.off.png", on);
        }

        [Fact]
        public void TheCameraResolutionMatchesTheDisplaysShapeAndHeight()
        {
            var tools = new GenericTools();
            CameraResolution Resolution(int width, int height) => new CameraResolution { Width = width, Height = height };
            var wide = Resolution(1920, 1080);

            // 1280×720 has the same 16:9 shape as 1920×1080 yet is not chosen, so the test expects
            // the pick to match the display's height as well as its shape; a 4:3 list alone gives
            // null.
            Assert.Same(wide, tools.SelectLowestResolutionMatchingDisplayAspectRatio(new List<CameraResolution> { Resolution(640, 480), Resolution(1280, 720), wide }));
            Assert.Null(tools.SelectLowestResolutionMatchingDisplayAspectRatio(new List<CameraResolution> { Resolution(640, 480) }));
        }
    }
}
