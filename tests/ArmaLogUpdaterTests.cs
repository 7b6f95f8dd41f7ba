/*
 * Tests the updater's exported entry points against a local HTTP server that serves one file.
 * CallExtension starts an HttpListener on a free loopback port and answers a single request: with
 * the given body when the path matches the file name, and with 404 otherwise. It then sets
 * ARMALOG_DOWNLOAD_URL to that address and calls the named export through ArmaHost with an empty
 * argument. Each test first writes an "old" dll beside the test assembly, then checks the returned
 * message, the file's contents and its .bak copy.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
namespace UpdateArmALog.Tests
{
    public class ArmaLogUpdaterTests
    {
        /// <summary>
        /// The dll files the tests create and inspect live in the folder of the assembly under
        /// test.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(typeof(ArmaLogUpdater).Assembly.Location);

        private static string CallExtension(string export, string name, string served)
        {
            // Binding to port 0 lets the OS pick a free port, which is read and released so
            // HttpListener can claim it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Only one request is accepted, so a second download attempt would get no answer.
                listener.BeginGetContext(result =>
                {
                    var context = listener.EndGetContext(result);
                    // A null body makes every request fail with 404, which drives the
                    // failed-download test.
                    if (served != null && context.Request.Url.AbsolutePath == "/" + name)
                    {
                        var body = Encoding.ASCII.GetBytes(served);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }, null);
                Environment.SetEnvironmentVariable("ARMALOG_DOWNLOAD_URL", url);
                return ArmaHost.Program.Call(typeof(ArmaLogUpdater).Assembly, export, "");
            }
        }

        [Fact]
        public void RVExtensionReplacesArmalogX64AndKeepsTheOldOne()
        {
            var path = Path.Combine(Folder, "armalog_x64.dll");
            File.WriteAllText(path, "old");
            var output = CallExtension("RVExtension", "armalog_x64.dll", "new");
            Assert.Matches(@"^\[\d\d\.\d\d\.\d{4}\]\[\d\d:\d\d:\d\d\] Downloaded and installed new armalog_x64\.dll$", output);
            Assert.Equal("new", File.ReadAllText(path));
            Assert.Equal("old", File.ReadAllText(path + ".bak"));
        }

        [Fact]
        public void RVExtension32ReplacesArmalogOverAReadOnlyBackup()
        {
            var path = Path.Combine(Folder, "armalog.dll");
            File.WriteAllText(path, "old");
            File.WriteAllText(path + ".bak", "stale");
            // A read-only stale backup must still end up holding the previous dll.
            File.SetAttributes(path + ".bak", FileAttributes.ReadOnly);
            var output = CallExtension("_RVExtension@12", "armalog.dll", "new");
            Assert.EndsWith("] Downloaded and installed new armalog.dll", output);
            Assert.Equal("new", File.ReadAllText(path));
            Assert.Equal("old", File.ReadAllText(path + ".bak"));
        }

        [Fact]
        public void FailedDownloadPutsTheOldDllBack()
        {
            var path = Path.Combine(Folder, "armalog_x64.dll");
            File.WriteAllText(path, "old");
            var output = CallExtension("RVExtension", "armalog_x64.dll", null);
            Assert.Contains("] Can not update armalog_x64.dll: ", output);
            Assert.Equal("old", File.ReadAllText(path));
        }
    }
}
