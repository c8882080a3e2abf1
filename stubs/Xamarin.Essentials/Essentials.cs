// Stand-in for Xamarin.Essentials on Android: its served non-platform build throws for the members
// the app calls. Preferences persist in a file in the device's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Xamarin.Essentials keeps the activity given here for its later calls, but this stub does
        /// nothing with either argument.
        /// </summary>
        public static void Init(Android.App.Activity activity, Android.OS.Bundle bundle) { }
    }

    public static class Preferences
    {
        static readonly object sync = new object();

        static string File => Path.Combine(Android.HostDevice.DataFolder, "preferences.json");

        static Dictionary<string, string> Read() => System.IO.File.Exists(File)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File))
            : new Dictionary<string, string>();

        public static bool ContainsKey(string key)
        {
            lock (sync)
                return Read().ContainsKey(key);
        }

        public static string Get(string key, string defaultValue)
        {
            lock (sync)
                return Read().TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void Set(string key, string value)
        {
            lock (sync) {
                Dictionary<string, string> values = Read();
                values[key] = value;
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(values));
            }
        }
    }

    public static class DeviceInfo
    {
        public static string Platform => "Android";
        public static string VersionString => Android.OS.Build.VERSION.Release;
        public static string Manufacturer => Android.OS.Build.Manufacturer;
        public static string Model => Android.OS.Build.Model;
    }

    public enum DisplayOrientation { Unknown, Portrait, Landscape }

    public struct DisplayInfo
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public DisplayOrientation Orientation { get; set; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo => new DisplayInfo {
            Width = Android.HostDevice.ScreenWidth,
            Height = Android.HostDevice.ScreenHeight,
            Orientation = Android.HostDevice.ScreenHeight >= Android.HostDevice.ScreenWidth ? DisplayOrientation.Portrait : DisplayOrientation.Landscape
        };
    }

    public enum BrowserLaunchMode { SystemPreferred, External }

    public static class Browser
    {
        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            // Prints the address instead of opening a browser, whatever the launch mode.
            Console.WriteLine($"browser: {uri}");
            return Task.CompletedTask;
        }
    }
}
