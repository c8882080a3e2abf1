// Stand-in for the update servers (updates.example, app-updates.example): serves static files
// from a folder as <folder>/<host>/<path>, 404 otherwise. The app's HttpClients reach it as an
// HTTPS proxy: it takes CONNECT host:443 and speaks TLS with the stand-in certificate beside this
// file, which the run trusts through SSL_CERT_FILE.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Launcher
{
    public sealed class UpdateServer : IDisposable
    {
        static readonly string[] hosts = { "updates.example", "app-updates.example" };

        readonly TcpListener listener;
        readonly string folder;
        readonly X509Certificate2 certificate;

        public UpdateServer(string folder, int port = 0)
        {
            this.folder = Path.GetFullPath(folder);
            string here = AppContext.BaseDirectory;
            certificate = X509Certificate2.CreateFromPemFile(Path.Combine(here, "cert.pem"), Path.Combine(here, "key.pem"));
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        async Task Accept()
        {
            while (true) {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            using (client) {
                try {
                    Stream stream = client.GetStream();
                    string[] connect = (await ReadHead(stream)).Split(' ');
                    string host = connect.ElementAtOrDefault(1)?.Split(':')[0];
                    if (connect[0] != "CONNECT" || !hosts.Contains(host)) {
                        await Write(stream, "502 Bad Gateway", new byte[0]);
                        return;
                    }
                    await Write(stream, "200 Connection established", null);
                    using SslStream tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(certificate);
                    // Only the path from the first request line is used. The method, headers and
                    // query are not looked at, and each tunnel answers one request and then
                    // closes.
                    string path = Uri.UnescapeDataString((await ReadHead(tls)).Split(' ')[1].Split('?')[0]).TrimStart('/');
                    string file = Path.GetFullPath(Path.Combine(folder, host, path));
                    if (file.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(file))
                        await Write(tls, "200 OK", File.ReadAllBytes(file));
                    else
                        await Write(tls, "404 Not Found", new byte[0]);
                } catch (IOException) { }
            }
        }

        /// <summary>Reads a request's head and gives its first line.</summary>
        static async Task<string> ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            byte[] one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
                head.Append((char)one[0]);
            return head.ToString().Split("\r\n")[0];
        }

        /// <summary>Writes a response; with no body it is the proxy's answer to CONNECT.</summary>
        static async Task Write(Stream stream, string status, byte[] body)
        {
            string head = body == null ? $"HTTP/1.1 {status}\r\n\r\n"
                : $"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            if (body != null)
                await stream.WriteAsync(body);
            await stream.FlushAsync();
        }

        public void Dispose() => listener.Stop();
    }
}
