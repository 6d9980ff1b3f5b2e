/*
 * LocalServer answers HTTP requests on a free loopback port from a background thread. It records
 * each request as its method and path, its headers and its body, then replies with "ok " plus any
 * X-Requested-With header, or with a fixed byte array for paths under /files/. NetworkTests runs
 * Scrapper scripts against this server and checks the most recent recording, or the saved files
 * and raised events. The path /files/slow.bin sends its first 64 KiB, then waits on CancelSeen, so
 * a test can cancel in the middle of a download.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace WebScrapper.Tests
{
    /// <summary>
    /// Serves the network commands' requests on 127.0.0.1 and keeps what each request sent.
    /// </summary>
    public class LocalServer : IDisposable
    {
        /// <summary>
        /// The URL ends with a slash, so tests append paths such as "set" or "files/a.bin"
        /// directly.
        /// </summary>
        public readonly string Url;
        /// <summary>
        /// The serving thread appends to this list under a lock on it.
        /// </summary>
        public readonly List<string> Received = new List<string>();
        /// <summary>
        /// The cancel test sets this from its Cancelled handler to let the server finish slow.bin.
        /// </summary>
        public readonly ManualResetEvent CancelSeen = new ManualResetEvent(false);
        /// <summary>
        /// 300000 bytes, each the low byte of i*7. For example, index 37 gives 259, stored as 3.
        /// </summary>
        public readonly byte[] FileBytes = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        private readonly HttpListener listener = new HttpListener();

        public LocalServer()
        {
            int port = StandIn.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, which ends the loop.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                HttpListenerRequest request = context.Request;
                // The body is read with the same numbered encoding the multipart test uses for its
                // expected file text, so the two can be compared as strings.
                string body = new StreamReader(request.InputStream, Encoding.GetEncoding(28591)).ReadToEnd();
                lock (Received)
                    Received.Add(request.HttpMethod + " " + request.Url.PathAndQuery + "\n" + request.Headers + "\n" + body);
                HttpListenerResponse response = context.Response;
                // The reply echoes X-Requested-With, which lets the AJAX test see that the header
                // arrived.
                byte[] reply = Encoding.UTF8.GetBytes("ok " + request.Headers["X-Requested-With"]);
                string path = request.Url.AbsolutePath;
                if (path == "/set")
                    response.AppendCookie(new Cookie("sid", "42", "/"));
                if (path.StartsWith("/files/"))
                    reply = FileBytes;
                try
                {
                    // The length is set before the body is written, which lets the client compute
                    // a download percentage.
                    response.ContentLength64 = reply.Length;
                    if (path == "/files/slow.bin")
                    {
                        // Flushing the first 65536 bytes makes the client report progress. The
                        // test's handler then cancels, and its Cancelled handler sets CancelSeen.
                        // The wait gives up after 10 seconds.
                        response.OutputStream.Write(reply, 0, 65536);
                        response.OutputStream.Flush();
                        CancelSeen.WaitOne(10000);
                        // Sends the remaining 300000 - 65536 = 234464 bytes.
                        response.OutputStream.Write(reply, 65536, reply.Length - 65536);
                    }
                    else
                    {
                        response.OutputStream.Write(reply, 0, reply.Length);
                    }
                    response.Close();
                }
                catch (Exception) { }
            }
        }

        public string Last
        {
            // Enumerable.Last throws if no request has arrived yet.
            get { lock (Received) return Received.Last(); }
        }

        public void Dispose()
        {
            // Closing the listener stops it and makes the blocked GetContext call throw.
            listener.Close();
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own server and its own
    /// folder, both cleaned up in Dispose.
    /// </summary>
    public class NetworkTests : IDisposable
    {
        private readonly LocalServer server = new LocalServer();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "scrapper-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            server.Dispose();
            // The folder exists only if a download or the test created it.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void DownloadsKeepCookiesAcrossScriptsAndSendTheAjaxHeader()
        {
            Scrapper s = new Scrapper();
            // The /set response stores sid=42 in the client's container. The next request must
            // send it back.
            Assert.Equal("ok", s.Single("Download('" + server.Url + "set')"));
            Assert.Equal("ok XMLHttpRequest", s.Single("DownloadAjax('" + server.Url + "page')"));
            Assert.Contains("Cookie: sid=42", server.Last);
            // The cookie is still in the container after both scripts, so the header for the
            // server URL is "sid=42".
            Assert.Equal("sid=42", s.Single("GetCookieHeader('" + server.Url + "')"));
        }

        [Fact]
        public void DownloadFileSavesIntoTheFolderAndRaisesItsEvents()
        {
            Scrapper s = new Scrapper();
            List<int> progress = new List<int>();
            string completed = null;
            s.ProgressChanged += (o, e) => { lock (progress) progress.Add(e.Progress); };
            s.Complete += (o, e) => completed = e.FileName;

            // Two arguments: a URL and a folder. The file is saved under the URL's last segment.
            string saved = s.Single("DownloadFile('" + server.Url + "files/a.bin', '" + folder + "')");
            Assert.Equal(Path.Combine(folder, "a.bin"), saved);
            Assert.Equal(server.FileBytes, File.ReadAllBytes(saved));
            Assert.Equal("a.bin", completed);
            Assert.NotEmpty(progress);

            // With three arguments, the third one is the referer, and the request stays a GET.
            s.Single("DownloadFile('" + server.Url + "files/b.bin', '" + folder + "', 'http://referer.example/')");
            Assert.Contains("GET /files/b.bin", server.Last);
            Assert.Contains("Referer: http://referer.example/", server.Last);

            // With four arguments, the third is form data, which turns the request into a POST,
            // and the fourth is the referer.
            saved = s.Single("DownloadFile('" + server.Url + "files/c.bin', '" + folder + "', 'a=1&b=2', 'http://referer.example/')");
            Assert.StartsWith("POST /files/c.bin", server.Last);
            Assert.EndsWith("\na=1&b=2", server.Last);
            Assert.Equal(server.FileBytes, File.ReadAllBytes(saved));
        }

        [Fact]
        public void DownloadFileCancelledByCancelAsync()
        {
            Scrapper s = new Scrapper();
            string cancelled = null;
            // Every progress event cancels. The download stops during the server's pause after the
            // first 64 KiB.
            s.ProgressChanged += (o, e) => s.WebClient.CancelAsync();
            s.Cancelled += (o, e) => { cancelled = e.FileName; server.CancelSeen.Set(); };

            // A cancelled download yields an empty string instead of a path.
            Assert.Equal(string.Empty, s.Single("DownloadFile('" + server.Url + "files/slow.bin', '" + folder + "')"));
            Assert.Equal("slow.bin", cancelled);
        }

        [Fact]
        public void UploadSendsFormsByGetAndPost()
        {
            Scrapper s = new Scrapper();
            s.Single("Upload('" + server.Url + "form?x=0', 'GET', 'a=1')");
            // With GET, the form data is appended to the existing query with '&'.
            Assert.StartsWith("GET /form?x=0&a=1", server.Last);

            s.Single("Upload('" + server.Url + "form', 'POST', 'a=1')");
            Assert.StartsWith("POST /form", server.Last);
            Assert.Contains("Content-Type: application/x-www-form-urlencoded", server.Last);
            Assert.EndsWith("\na=1", server.Last);

            // The fourth argument names stored results that fill {0} and {1} in order: n gives v
            // and m gives w, so the body is "a=v&b=w".
            s.Single("SetResult('n', 'v'); SetResult('m', 'w'); Upload('" + server.Url + "form', 'POST', 'a={0}&b={1}', 'n,m');");
            Assert.EndsWith("\na=v&b=w", server.Last);
        }

        [Fact]
        public void UploadFileCommandsPostMultipart()
        {
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "up.bin");
            File.WriteAllBytes(file, new byte[] { 0, 1, 2, 200, 255, 10, 13 });
            // The expected text is decoded the same way the server decodes bodies, so arbitrary
            // bytes such as 200 and 255 compare equal.
            string fileText = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(file));
            File.WriteAllText(Path.Combine(folder, "two.txt"), "second");
            string files = "Split('" + file + "," + Path.Combine(folder, "two.txt") + "', ',')";
            Scrapper s = new Scrapper();

            foreach (string command in new[] { "UploadFile", "UploadFileDouble" })
            {
                // 'tos' is the field name and 'v' names a stored result, so the field is sent with
                // that result's value, 1.
                Assert.Equal("ok", s.Single("SetResult('v', '1'); " + command + "('" + server.Url + "up', 'file_0', '" + file + "', 'tos', 'v')"));
                Assert.Contains("Content-Type: multipart/form-data; boundary=", server.Last);
                Assert.Contains("name=\"tos\"\r\n\r\n1\r\n", server.Last);
                Assert.Contains("name=\"file_0\"; filename=\"up.bin\"", server.Last);
                Assert.Contains("\r\n\r\n" + fileText + "\r\n", server.Last);

                // Passing lists sends one request per key/file pair and returns one "ok" for each,
                // so the two newest recordings belong to f1 and f2.
                Assert.Equal(new[] { "ok", "ok" }, s.Multiple(command + "('" + server.Url + "up', Split('f1,f2', ','), " + files + ", '', '')"));
                Assert.Contains("name=\"f1\"; filename=\"up.bin\"", server.Received[server.Received.Count - 2]);
                Assert.Contains("\r\n\r\n" + fileText + "\r\n", server.Received[server.Received.Count - 2]);
                Assert.Contains("name=\"f2\"; filename=\"two.txt\"", server.Last);
                Assert.Contains("\r\n\r\nsecond\r\n", server.Last);
            }

            s.Single("UploadFileNameless('" + server.Url + "up', '" + file + "')");
            // The nameless command sends its file under the field name "file".
            Assert.Contains("name=\"file\"; filename=\"up.bin\"", server.Last);
            Assert.Contains("\r\n\r\n" + fileText + "\r\n", server.Last);

            Assert.Equal(new[] { "ok", "ok" }, s.Multiple("UploadFileNameless('" + server.Url + "up', " + files + ")"));
            Assert.Contains("filename=\"up.bin\"", server.Received[server.Received.Count - 2]);
            Assert.Contains("name=\"file\"; filename=\"two.txt\"", server.Last);
            Assert.Contains("\r\n\r\nsecond\r\n", server.Last);
        }
    }
}
