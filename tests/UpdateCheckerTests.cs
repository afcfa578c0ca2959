/*
 * Serves canned manifests from a local HttpListener and calls UpdateChecker.CheckAsync against
 * each. A newer version is reported with its file name and URL, and a missing URL falls back to
 * the download page. An equal version, another platform's entry or an unknown path all give null.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BrivoDor.Win7.Tests
{
    public class UpdateCheckerTests
    {
        [Fact]
        public async Task CheckAsync_ReportsOnlyANewerVersionForThisPlatform()
        {
            // Binding to port 0 makes the system pick a free port. It is read and then released so
            // that HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var prefix = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var server = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Stopping the listener makes GetContextAsync throw, which ends the loop so
                    // the server task finishes.
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    string body = null;
                    switch (context.Request.Url.AbsolutePath)
                    {
                        case "/newer.json": body = "{\"windows7\": {\"version\": \"1.3.0\", \"fileName\": \"setup-1.3.0.exe\", \"url\": \"https://dl.example/setup-1.3.0.exe\"}}"; break;
                        case "/no-url.json": body = "{\"windows7\": {\"version\": \"1.3.0\", \"fileName\": \"setup-1.3.0.exe\"}}"; break;
                        case "/same.json": body = "{\"windows7\": {\"version\": \"1.2.0\"}}"; break;
                        case "/other.json": body = "{\"windows10\": {\"version\": \"9.0.0\"}}"; break;
                    }
                    // A path not in the switch, such as missing.json, gets an empty 404.
                    // GetStringAsync throws on that status, so CheckAsync logs the failure and
                    // returns null.
                    context.Response.StatusCode = body == null ? 404 : 200;
                    var bytes = Encoding.UTF8.GetBytes(body ?? "");
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });

            try
            {
                var info = await UpdateChecker.CheckAsync("1.2.0", prefix + "newer.json");
                Assert.Equal("1.3.0", info.Version);
                Assert.Equal("setup-1.3.0.exe", info.FileName);
                Assert.Equal("https://dl.example/setup-1.3.0.exe", info.Url);

                Assert.Equal(AppConfig.DownloadPageUrl, (await UpdateChecker.CheckAsync("1.2.0", prefix + "no-url.json")).Url);
                Assert.Null(await UpdateChecker.CheckAsync("1.2.0", prefix + "same.json"));
                Assert.Null(await UpdateChecker.CheckAsync("1.2.0", prefix + "other.json"));
                Assert.Null(await UpdateChecker.CheckAsync("1.2.0", prefix + "missing.json"));
            }
            finally
            {
                listener.Stop();
                // Awaiting the server after Stop makes sure its loop has exited before the test
                // ends, and lets any error from it fail the test.
                await server;
            }
        }
    }
}
