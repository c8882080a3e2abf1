// Stand-in for Mono.Android and AndroidX (not served here): the handheld device itself, with only
// the members the app calls. The host (stubs/Launcher) fills HostDevice and Build from its options.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android
{
    /// <summary>What the host knows of the device: its ID, data folder, camera image and screen.</summary>
    public static class HostDevice
    {
        public static string AndroidId = "";
        public static string DataFolder = ".";
        public static string CameraImage;
        public static int CameraRotation = 90;
        public static int NotificationVolume = 5;
        public static int ScreenWidth = 720, ScreenHeight = 1280;
        public static double Density = 2;
        public static string Manifest = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
    }
}

namespace Android.OS
{
    public static class Build
    {
        public static string Manufacturer { get; set; } = "Generic";
        public static string Model { get; set; } = "Handheld";

        public static class VERSION
        {
            public static string Release { get; set; } = "11";
        }
    }

    public class Bundle
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public void PutString(string key, string value) => values[key] = value;

        public string GetString(string key) => values.TryGetValue(key, out string value) ? value : null;
    }

    /// <summary>
    /// The main thread: a queue that the host pumps. As a SynchronizationContext it brings awaits
    /// back to that thread.
    /// </summary>
    public sealed class Looper : SynchronizationContext
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static int background;

        public static Looper MainLooper { get; } = new Looper();
        public static Thread Thread { get; private set; }

        /// <summary>Work the device does off the main thread that will come back to it.</summary>
        public static int Background => background;
        public static DateTime LastRun { get; private set; }

        public static void Prepare()
        {
            Thread = Thread.CurrentThread;
            SetSynchronizationContext(MainLooper);
        }

        public static void Post(Action action) => queue.Add(action);

        public static void RunInBackground(Action action)
        {
            Interlocked.Increment(ref background);
            System.Threading.Tasks.Task.Run(() => {
                try { action(); }
                finally { Interlocked.Decrement(ref background); }
            });
        }

        /// <summary>Runs one queued action, waiting for one at most timeout ms.</summary>
        public static bool RunOne(int timeout)
        {
            if (!queue.TryTake(out Action action, timeout))
                return false;
            LastRun = DateTime.UtcNow;
            // Android ends the app when the main thread throws. This stub prints the exception's
            // type and message and goes on with the next queued action.
            try { action(); }
            catch (Exception e) { Console.WriteLine($"error: {e.GetType().Name}: {e.Message}"); }
            return true;
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));
    }
}

namespace Android.Content
{
    public class ContentResolver { }

    public class Context
    {
        public const string AudioService = "audio";

        static readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();

        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName => PackageManager.Manifest().Attribute("package")?.Value;

        /// <summary>
        /// Any name other than the audio service gives null in this stub, while Android returns the
        /// named system service.
        /// </summary>
        public object GetSystemService(string name) => name == AudioService ? new Android.Media.AudioManager() : null;

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => receivers.Add((receiver, filter));

        public void UnregisterReceiver(BroadcastReceiver receiver) => receivers.RemoveAll(r => r.receiver == receiver);

        /// <summary>Delivers the intent to every receiver whose filter has its action.</summary>
        public void SendBroadcast(Intent intent)
        {
            // Android's sendBroadcast returns at once and runs the receivers later on the main
            // thread. This stub calls each matching receiver straight away on the caller's thread,
            // and matches a filter only by equal action strings.
            foreach (var (receiver, filter) in receivers.ToArray())
                if (filter.Action == intent.Action)
                    receiver.OnReceive(this, intent);
        }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class Intent
    {
        public Intent(string action) => Action = action;

        public string Action { get; }
        public Bundle Extras { get; } = new Bundle();

        public Intent PutExtra(string key, string value)
        {
            Extras.PutString(key, value);
            return this;
        }
    }

    public class IntentFilter
    {
        public IntentFilter(string action) => Action = action;

        public string Action { get; }
    }
}

namespace Android.Content.PM
{
    public class PackageInfo
    {
        public string VersionName { get; set; }
        public long LongVersionCode { get; set; }
    }

    /// <summary>Reads the app's package and version from its AndroidManifest.xml.</summary>
    public class PackageManager
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        internal XElement Manifest() => XDocument.Load(Android.HostDevice.Manifest).Root;

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            XElement manifest = Manifest();
            if (manifest.Attribute("package")?.Value != packageName)
                throw new ArgumentException($"Package {packageName} not found");
            return new PackageInfo {
                VersionName = manifest.Attribute(android + "versionName")?.Value,
                LongVersionCode = long.Parse(manifest.Attribute(android + "versionCode")?.Value ?? "0")
            };
        }
    }
}

namespace AndroidX.Core.Content.PM
{
    public static class PackageInfoCompat
    {
        public static long GetLongVersionCode(PackageInfo info) => info.LongVersionCode;
    }
}

namespace Android.App
{
    public class Application
    {
        public static Context Context { get; } = new Context();
    }

    /// <summary>
    /// An activity: the host drives its lifecycle as Android does, through the Perform methods.
    /// </summary>
    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        /// <summary>
        /// Android's default back handling finishes the activity, which then goes through pause,
        /// stop and destroy. This stub only prints a line and leaves the activity running.
        /// </summary>
        public virtual void OnBackPressed() => Console.WriteLine("activity: finished");

        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformStart() => OnStart();
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformStop() => OnStop();
        public void PerformDestroy() => OnDestroy();
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(Android.Content.ContentResolver resolver, string name) =>
                name == AndroidId ? Android.HostDevice.AndroidId : null;
        }
    }
}

namespace Android.Media
{
    public enum Stream { Notification = 5 }

    public enum MediaActionSoundType { ShutterClick = 0 }

    public class AudioManager
    {
        /// <summary>
        /// The stream argument is ignored: every stream reports the host's one notification volume,
        /// where Android keeps a volume for each stream.
        /// </summary>
        public int GetStreamVolume(Stream stream) => Android.HostDevice.NotificationVolume;
    }

    public class MediaActionSound
    {
        /// <summary>
        /// Prints the sound's name instead of playing it.
        /// </summary>
        public void Play(MediaActionSoundType sound) => Console.WriteLine($"sound: {sound}");
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly System.Uri uri;

        Uri(System.Uri uri) => this.uri = uri;

        /// <summary>
        /// Android's Uri.parse accepts any string without checking it. This one builds a
        /// System.Uri, which throws for a relative or malformed string.
        /// </summary>
        public static Uri Parse(string uriString) => new Uri(new System.Uri(uriString));

        /// <summary>As on Android, null when the URI has no host (data:, blob:).</summary>
        public string Host => uri.Host == "" ? null : uri.Host;

        public override string ToString() => uri.ToString();
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}
