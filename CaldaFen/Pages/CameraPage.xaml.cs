using SkiaSharp;
using CaldaFen.Classes.Resources;
using CaldaFen.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CaldaFen.Pages
{
    public partial class CameraPage : ContentPage
    {
        /// <summary>
        /// Draws the decoded image turned by the rotation onto a bitmap, with width and height swapped
        /// for a quarter turn, and re-encodes it as JPEG at quality 100. Example: a 4000x3000 shot
        /// turned by 90 degrees becomes 3000x4000.
        /// </summary>
        public static byte[] Rotate(byte[] bytes, double rotation)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            using (SKBitmap sourceBitmap = SKBitmap.Decode(stream))
            using (SKBitmap rotated = Math.Abs(rotation % 180) == 90 ? new SKBitmap(sourceBitmap.Height, sourceBitmap.Width) : new SKBitmap(sourceBitmap.Width, sourceBitmap.Height))
            using (SKCanvas surface = new SKCanvas(rotated))
            {
                // Turning about the centres keeps the image inside the bitmap at any quarter turn.
                surface.Translate(rotated.Width / 2f, rotated.Height / 2f);
                surface.RotateDegrees((float)rotation);
                surface.DrawBitmap(sourceBitmap, -sourceBitmap.Width / 2f, -sourceBitmap.Height / 2f);

                using (SKData data = rotated.Encode(SKEncodedImageFormat.Jpeg, quality: 100))
                using (MemoryStream destStream = new MemoryStream())
                {
                    data.SaveTo(destStream);

                    return destStream.ToArray();
                }
            }
        }

        /// <summary>
        /// List of images taken by camera
        /// </summary>
        public List<byte[]> Images { get; set; } = new List<byte[]>();

        /// <summary>
        /// Camera page constructor
        /// </summary>
        public CameraPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Event when image is available from camera
        /// </summary>
        /// <param name="sender">Event sender</param>
        private void CameraView_MediaCaptured(object sender, MediaCapturedEventArgs e)
        {
            var platformTools = (Application.Current as App).PlatformTools;
            platformTools.PlayShutterSound();

            // Only Android shots are turned upright; other platforms keep the camera's bytes as
            // they are.
            if (platformTools.CurrentPlatformName == Interfaces.PlatformName.Android)
            {
                this.Images.Add(Rotate(e.ImageData, e.Rotation));
            }
            else
            {
                this.Images.Add(e.ImageData);
            }
        }

        /// <summary>
        /// Event when camera is loaded
        /// </summary>
        /// <param name="sender">Event sender</param>
        private void CameraView_OnAvailable(object sender, bool e)
        {
            // A false value means no camera is available, so the page is closed.
            if (!e)
            {
                this.Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Keeps one highlighted flash button: the old mode's icon drops its ".selected" suffix and
        /// the clicked one gains it, with icon names built from the lowercased CameraFlashMode
        /// name.
        /// </summary>
        private void SetFlashState(object sender, EventArgs e)
        {
            string GetFlashModeName() => Enum.GetName(typeof(CameraFlashMode), this.cameraView.FlashMode).ToLower();

            // A click on the button of the mode already set changes nothing, so its icon keeps the
            // ".selected" suffix.
            if (sender == this.flashOff && this.cameraView.FlashMode == CameraFlashMode.Off || sender == this.flashOn && this.cameraView.FlashMode == CameraFlashMode.On || sender == this.flashAuto && this.cameraView.FlashMode == CameraFlashMode.Auto)
            {
                return;
            }

            // Read before FlashMode is reassigned below, since it names the button that loses its
            // highlight.
            var currentModeName = GetFlashModeName();

            // A mode outside the three shown falls back to the auto button.
            var unselectedButton = currentModeName switch
            {
                "off" => this.flashOff,
                "on" => this.flashOn,
                "auto" => this.flashAuto,
                _ => this.flashAuto
            };

            var selectedControl = sender as ImageButton;

            this.cameraView.FlashMode = selectedControl.ClassId switch
            {
                "flashOff" => CameraFlashMode.Off,
                "flashOn" => CameraFlashMode.On,
                "flashAuto" => CameraFlashMode.Auto,
                _ => CameraFlashMode.Auto
            };

            unselectedButton.Source = new ImageResourceExtension { Source = $"CaldaFen.Icons.Dark.camera.flash.{currentModeName}.png" }.ProvideValue(null) as ImageSource;

            var selectedModeName = Enum.GetName(typeof(CameraFlashMode), this.cameraView.FlashMode).ToLower();
            selectedControl.Source = new ImageResourceExtension { Source = $"CaldaFen.Icons.Dark.camera.flash.{selectedModeName}.selected.png" }.ProvideValue(null) as ImageSource;
        }

        /// <summary>
        /// Event when snapshot is clicked
        /// </summary>
        /// <param name="sender">Event sender</param>
        private void snapshot_Clicked(object sender, EventArgs e)
        {
            this.cameraView.Shutter();
        }
    }
}
