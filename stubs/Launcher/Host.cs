// The host (stand-in for Android and the person holding the device): builds the device from its
// options, starts the launcher activity through its lifecycle, pumps the main thread and carries
// out one command a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Android;
using Android.Content;
using Android.OS;
using CaldaFen.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Launcher
{
    public class Host
    {
        readonly MainActivity activity = new MainActivity();
        bool stopped;

        public Host(string manufacturer, string model, string androidId, string dataFolder, string cameraImage = null)
        {
            Build.Manufacturer = manufacturer;
            Build.Model = model;
            HostDevice.AndroidId = androidId;
            HostDevice.DataFolder = dataFolder;
            HostDevice.CameraImage = cameraImage;
            Directory.CreateDirectory(dataFolder);
        }

        /// <summary>Starts the launcher activity as Android does, then lets the app settle.</summary>
        public void Start()
        {
            Looper.Prepare();
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformResume();
            Settle();
        }

        /// <summary>Runs main-thread work until none has come for a while and the device is idle.</summary>
        public void Settle(int quiet = 200, int most = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(most);
            while (DateTime.UtcNow < end)
                if (!Looper.RunOne(10) && Looper.Background == 0 && (DateTime.UtcNow - Looper.LastRun).TotalMilliseconds > quiet)
                    return;
        }

        /// <summary>Runs main-thread work for the given time.</summary>
        public void Pump(int ms)
        {
            for (DateTime end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end;)
                Looper.RunOne(10);
        }

        /// <summary>Reads commands from input until quit or its end, pumping the main thread meanwhile.</summary>
        public void Run(TextReader input)
        {
            var lines = new BlockingCollection<string>();
            new Thread(() => {
                for (string line; (line = input.ReadLine()) != null;)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            while (true) {
                if (lines.TryTake(out string line)) {
                    if (!Command(line))
                        return;
                } else if (lines.IsCompleted) {
                    Command("quit");
                    return;
                } else
                    Looper.RunOne(20);
            }
        }

        /// <summary>Carries out one command and lets the app settle; false after quit.</summary>
        public bool Command(string line)
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string arg(int i) => words.Length > i ? words[i] : "";
            switch (words.FirstOrDefault()) {
                case null:
                    break;
                case "show":
                    Show();
                    break;
                case "tap" when Find(arg(1)) is IButtonController button:
                    if (!((VisualElement)button).IsVisible || !((VisualElement)button).IsEnabled)
                        Console.WriteLine($"host: {arg(1)} can't be tapped");
                    else
                        button.SendClicked();
                    break;
                case "type" when Find(arg(1)) is EntryCell cell:
                    cell.Text = arg(2);
                    ((IEntryCellController)cell).SendCompleted();
                    break;
                case "pick" when Find(arg(1)) is Picker picker:
                    if (picker.Items.Contains(arg(2)))
                        picker.SelectedItem = arg(2);
                    else
                        Console.WriteLine($"host: {arg(1)} has no {arg(2)}");
                    break;
                case "answer":
                    if (!FormsAppCompatActivity.Answer(line.Trim().Substring(6).Trim()))
                        Console.WriteLine("host: no such alert button");
                    break;
                case "navigate" when FormsAppCompatActivity.Descendants(FormsAppCompatActivity.ShownPage).OfType<WebView>().FirstOrDefault() is WebView webView:
                    WebViewRenderer.For(webView).Control.Navigate(arg(1));
                    break;
                case "broadcast":
                    Intent intent = new Intent(arg(1));
                    foreach (string extra in arg(2).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        intent.PutExtra(extra.Split('=', 2)[0], extra.Split('=', 2).ElementAtOrDefault(1) ?? "");
                    Android.App.Application.Context.SendBroadcast(intent);
                    break;
                case "camera":
                    HostDevice.CameraImage = arg(1) == "" ? null : Path.GetFullPath(arg(1));
                    break;
                case "back":
                    activity.OnBackPressed();
                    break;
                case "pause" when !stopped:
                    activity.PerformPause();
                    activity.PerformStop();
                    stopped = true;
                    break;
                case "resume" when stopped:
                    // Android calls onRestart before onStart when a stopped activity comes back.
                    // This stub's resume goes straight to start and resume, because its Activity
                    // has no restart step.
                    activity.PerformStart();
                    activity.PerformResume();
                    stopped = false;
                    break;
                case "wait":
                    Pump(int.TryParse(arg(1), out int ms) ? ms : 0);
                    break;
                case "quit":
                    Command("pause");
                    activity.PerformDestroy();
                    Settle();
                    return false;
                default:
                    Console.WriteLine($"host: can't {line.Trim()}");
                    break;
            }
            Settle();
            return true;
        }

        static Element Find(string name) =>
            FormsAppCompatActivity.Descendants(FormsAppCompatActivity.ShownPage).FirstOrDefault(e => e.StyleId == name);

        static void Show()
        {
            Page page = FormsAppCompatActivity.ShownPage;
            Console.WriteLine($"page: {page.GetType().Name}");
            if (FormsAppCompatActivity.Alert is var alert && alert != null)
                Console.WriteLine($"alert: {alert.Title} (open)");
            foreach (Element e in FormsAppCompatActivity.Descendants(page).Where(e => !string.IsNullOrEmpty(e.StyleId) && e.StyleId != e.GetType().FullName)) {
                var state = new List<string> { e.GetType().Name };
                if (e is VisualElement v && !v.IsVisible)
                    state.Add("hidden");
                if (e is VisualElement w && !w.IsEnabled)
                    state.Add("disabled");
                state.Add(e switch {
                    EntryCell c => $"text={c.Text}",
                    Label l => $"text={l.Text}",
                    Button b => $"text={b.Text}",
                    Picker p => $"selected={p.SelectedItem} items={string.Join(",", p.Items)}",
                    WebView wv => $"url={WebViewRenderer.For(wv).Control.Url}",
                    ImageButton i => $"icon={ResourceName(i.Source)}",
                    _ => ""
                });
                Console.WriteLine($"  {e.StyleId}: {string.Join(" ", state).Trim()}");
            }
        }

        /// <summary>The embedded resource an image was made from, found in the closures that load it.</summary>
        static string ResourceName(object target, int depth = 0)
        {
            if (target == null || depth > 5)
                return null;
            if (target is StreamImageSource stream)
                return ResourceName(stream.Stream, depth + 1);
            if (target is Delegate d)
                return ResourceName(d.Target, depth + 1);
            return target.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Select(f => f.GetValue(target)).Select(v => v as string ?? ResourceName(v as Delegate, depth + 1)).FirstOrDefault(s => s != null);
        }
    }
}
