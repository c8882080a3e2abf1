/*
 * Base class for the integration tests: each test builds a launcher Host with the device details
 * it needs and may store server settings before starting it. It then sends the host text commands
 * and collects everything the app writes to the console. A free local port serves small HTML
 * pages, and a folder holds files for the update server, which HttpClient reaches through a
 * default proxy; these, along with the saved manifest, are static and shared by all tests. Each
 * test instance gets its own Data folder and console capture, and the constructor resets the
 * shared device state. Tests run one at a time because they share Console, HttpClient.DefaultProxy
 * and static device values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CaldaFen.Pages;
using Launcher;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaldaFen.Tests
{
    /// <summary>
    /// Starts the app through MainActivity and the launcher's host, with a web server for its pages
    /// and the update server behind the proxy, and reads what it prints.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// Shared by every test; the constructor empties it, so files written by WriteUpdate in one
        /// test are gone in the next.
        /// </summary>
        protected static readonly string Updates = Directory.CreateTempSubdirectory().FullName;
        protected static readonly int WebPort = ServePages();
        static readonly UpdateServer updateServer = new UpdateServer(Updates);
        /// <summary>
        /// Read once, so each test's constructor can put back a manifest that an earlier test
        /// changed.
        /// </summary>
        static readonly string manifest = Android.HostDevice.Manifest;

        readonly StringWriter output = new StringWriter();
        readonly TextWriter console = Console.Out;
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh folder for its
        /// settings and images.
        /// </summary>
        protected readonly string Data = Directory.CreateTempSubdirectory().FullName;
        protected Host Host;

        protected HostTest()
        {
            // Requests that name no proxy go to the update server, while local addresses bypass
            // it.
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{updateServer.Port}", true);
            Android.HostDevice.Manifest = manifest;
            Android.HostDevice.CameraRotation = 90;
            // Synchronized because the app writes from its own threads as well, such as the
            // scanner's background thread.
            Console.SetOut(TextWriter.Synchronized(output));
            Directory.Delete(Updates, true);
            Directory.CreateDirectory(Updates);
        }

        protected string Home => $"http://127.0.0.1:{WebPort}";

        /// <summary>Starts the app; with a server, its settings are stored first, as Save stores them.</summary>
        protected string Start(string manufacturer = "Generic", string server = null, string channel = "Release", string androidId = "device-1", string camera = null)
        {
            Host = new Host(manufacturer, "Test", androidId, Data, camera);
            if (server != null) {
                SettingsPage.SaveSingleSetting(SettingsPage.serverKey, server);
                SettingsPage.SaveSingleSetting(SettingsPage.portKey, WebPort.ToString());
                SettingsPage.SaveSingleSetting(SettingsPage.protocolKey, "HTTP");
                SettingsPage.SaveSingleSetting(SettingsPage.channelKey, channel);
            }
            Host.Start();
            return Take();
        }

        protected string Run(params string[] commands)
        {
            // Commands run in order, and the output of all of them comes back as one text.
            foreach (string command in commands)
                Host.Command(command);
            return Take();
        }

        /// <summary>Runs the command, then lets the app run until it has printed the text, or for five seconds.</summary>
        protected string RunUntil(string command, string text)
        {
            string seen = Run(command);
            // Each Take clears the buffer, so the text is appended to seen once and is never
            // counted twice.
            Until(() => (seen += Take()).Contains(text));
            return seen;
        }

        protected void Until(Func<bool> condition)
        {
            // At most 50 pumps of 100 ms, about five seconds. The condition is checked before each
            // pump, so a condition that is already true costs nothing. When time runs out the
            // method returns quietly, and the caller's assertion reports the failure.
            for (int i = 0; i < 50 && !condition(); i++)
                Host.Pump(100);
        }

        protected string Take()
        {
            lock (output) {
                // Reading and clearing happen together, so each piece of output is returned by one
                // Take only.
                string text = output.ToString();
                output.GetStringBuilder().Clear();
                return text;
            }
        }

        /// <summary>
        /// Looks the element up by StyleId among everything under the page on top; First throws
        /// when no element has that name.
        /// </summary>
        protected static T Shown<T>(string name) where T : Element =>
            (T)FormsAppCompatActivity.Descendants(FormsAppCompatActivity.ShownPage).First(e => e.StyleId == name);

        protected static void WriteUpdate(string path, string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Updates, path)));
            File.WriteAllText(Path.Combine(Updates, path), json);
        }

        /// <summary>A web server on this machine that answers every page with a little HTML.</summary>
        static int ServePages()
        {
            // Port 0 lets the system choose a free port, and stopping the listener frees it for
            // HttpListener to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var http = new HttpListener();
            http.Prefixes.Add($"http://*:{port}/");
            http.Start();
            Task.Run(async () => {
                while (true) {
                    HttpListenerContext context = await http.GetContextAsync();
                    // /slow answers after 300 ms, so a test can watch a load that is still in
                    // progress.
                    if (context.Request.Url.AbsolutePath == "/slow")
                        await Task.Delay(300);
                    // The body is the requested path, so each page differs by its URL.
                    byte[] page = Encoding.UTF8.GetBytes($"<html>{context.Request.Url.AbsolutePath}</html>");
                    await context.Response.OutputStream.WriteAsync(page);
                    context.Response.Close();
                }
            });
            return port;
        }

        public void Dispose()
        {
            // Quits only when the test built a host, then restores the console that was captured
            // before the test.
            Host?.Command("quit");
            Console.SetOut(console);
        }
    }
}
