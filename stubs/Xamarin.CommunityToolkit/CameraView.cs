// Stand-in for Xamarin.CommunityToolkit (not served here): XCT.Init and CameraView. The camera
// sees the image file the host points the device at (Android.HostDevice.CameraImage).
using System;
using System.IO;
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2020/toolkit", "Xamarin.CommunityToolkit.UI.Views")]

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init() { }
    }
}

namespace Xamarin.CommunityToolkit.UI.Views
{
    public enum CameraCaptureMode { Default, Photo, Video }

    public enum CameraOptions { Default, Back, Front, External }

    public enum CameraFlashMode { Off, On, Auto, Torch }

    public class MediaCapturedEventArgs : EventArgs
    {
        public MediaCapturedEventArgs(byte[] imageData, double rotation)
        {
            ImageData = imageData;
            Rotation = rotation;
        }

        public byte[] ImageData { get; }
        public double Rotation { get; }
    }

    public class CameraView : View
    {
        public CameraView()
        {
            // The camera opens once its page has appeared; it is available only when it sees an image.
            Application.Current.PageAppearing += (s, page) => {
                Element e = this;
                while (e != null && e != page)
                    e = e.Parent;
                if (e != null)
                    Device.BeginInvokeOnMainThread(() => OnAvailable?.Invoke(this, Android.HostDevice.CameraImage != null));
            };
        }

        public CameraCaptureMode CaptureMode { get; set; }
        public CameraOptions CameraOptions { get; set; }
        public CameraFlashMode FlashMode { get; set; }

        public event EventHandler<MediaCapturedEventArgs> MediaCaptured;
        public event EventHandler<bool> OnAvailable;

        public void Shutter()
        {
            if (Android.HostDevice.CameraImage != null)
                MediaCaptured?.Invoke(this, new MediaCapturedEventArgs(File.ReadAllBytes(Android.HostDevice.CameraImage), Android.HostDevice.CameraRotation));
        }
    }
}
