/*
 * Extends WebClient so that every request shares one CookieContainer, and adds helpers for AJAX
 * gets, form posts, multipart file uploads and blocking file downloads. Each helper puts its
 * headers into the shared Headers collection, makes one request, and removes them again in a
 * finally block, so a call's headers do not reach the next request. DownloadFile starts the
 * asynchronous WebClient operations, blocks on a ManualResetEvent until a completion handler
 * fires, and passes progress, cancellation and completion on to MonitoredDownload.
 * MonitoredDownload must be set before DownloadFile is called, because the handlers and the final
 * calls use it without a null check.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace WebScrapper
{
    /// <summary>
    /// A web client whose every request, the inherited ones included, carries the same cookies,
    /// and which reports file downloads to MonitoredDownload.
    /// </summary>
    public class CookieWebClient : WebClient
    {
        /// <summary>
        /// GetWebRequest reads this field on every request, so assigning a new container affects
        /// every later request.
        /// </summary>
        public CookieContainer Cookies = new CookieContainer();
        public IMonitorDownload MonitoredDownload;

        protected override WebRequest GetWebRequest(Uri address)
        {
            // The base class builds the request, which also covers DownloadString, UploadString
            // and the other inherited calls. Only HttpWebRequest takes a container, so requests of
            // other kinds, such as file: URIs, go out without cookies.
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
                httpRequest.CookieContainer = Cookies;
            return request;
        }

        public string DownloadAjax(string url)
        {
            // The header is removed in the finally block, so only this one request carries it,
            // even when DownloadString throws.
            Headers["X-Requested-With"] = "XMLHttpRequest";
            try
            {
                return DownloadString(url);
            }
            finally
            {
                Headers.Remove("X-Requested-With");
            }
        }

        public string PostPage(string url, string postdata)
        {
            // The content type is set here because the UploadString overload used below does not
            // set one itself.
            Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            try
            {
                return UploadString(url, "POST", postdata);
            }
            finally
            {
                Headers.Remove(HttpRequestHeader.ContentType);
            }
        }

        public string DownloadFile(string url, string folder, string referer)
        {
            // An empty poststring makes the other overload do a plain GET through
            // DownloadFileAsync.
            return DownloadFile(url, folder, string.Empty, referer);
        }

        /// <summary>
        /// Saves the response under the URL's last path segment in folder, posting poststring when
        /// it is not empty. Returns the saved file's full path, or empty when CancelAsync stopped it.
        /// </summary>
        public string DownloadFile(string url, string folder, string poststring, string referer)
        {
            Uri uri = new Uri(url);
            string fileName = Path.GetFileName(uri.LocalPath);
            Directory.CreateDirectory(folder);
            string path = Path.GetFullPath(Path.Combine(folder, fileName));

            AsyncCompletedEventArgs completed = null;
            byte[] posted = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // Both progress handlers report by the file name alone, so the monitor sees the same
            // name whether the file comes from a GET or a POST.
            DownloadProgressChangedEventHandler downloading = (s, e) => MonitoredDownload.OnProgressChanged(fileName, e.ProgressPercentage);
            UploadProgressChangedEventHandler posting = (s, e) => MonitoredDownload.OnProgressChanged(fileName, e.ProgressPercentage);
            AsyncCompletedEventHandler fileDone = (s, e) => { completed = e; done.Set(); };
            // Reading e.Result on a cancelled or failed upload throws, so the bytes are kept only
            // on success. The outcome itself is still recorded in completed.
            UploadDataCompletedEventHandler postDone = (s, e) => { if (!e.Cancelled && e.Error == null) posted = e.Result; completed = e; done.Set(); };
            DownloadProgressChanged += downloading;
            UploadProgressChanged += posting;
            DownloadFileCompleted += fileDone;
            UploadDataCompleted += postDone;

            if (!string.IsNullOrEmpty(referer))
                Headers[HttpRequestHeader.Referer] = referer;

            // The completion events are posted to the caller's context; without one they run on
            // the thread pool, so waiting here cannot block them.
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                if (string.IsNullOrEmpty(poststring))
                {
                    DownloadFileAsync(uri, path);
                }
                else
                {
                    Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    UploadDataAsync(uri, "POST", Encoding.GetBytes(poststring));
                }
                // Blocks until one of the two completion handlers sets the event, whether the
                // operation succeeded, failed or was cancelled.
                done.WaitOne();
            }
            finally
            {
                // Puts back the caller's context, which was cleared only so that the completion
                // events could fire while this thread waits.
                SynchronizationContext.SetSynchronizationContext(context);
                DownloadProgressChanged -= downloading;
                UploadProgressChanged -= posting;
                DownloadFileCompleted -= fileDone;
                UploadDataCompleted -= postDone;
                // Both headers are removed whether or not they were set, so none of this call's
                // headers reach the next request.
                Headers.Remove(HttpRequestHeader.Referer);
                Headers.Remove(HttpRequestHeader.ContentType);
            }

            // A CancelAsync call during the wait ends up here. The caller gets an empty string
            // instead of a path.
            if (completed.Cancelled)
            {
                MonitoredDownload.OnCancelled(fileName);
                return string.Empty;
            }

            // Passes the asynchronous operation's exception on to the caller's thread, after the
            // handlers and headers have been cleaned up.
            if (completed.Error != null)
                throw completed.Error;

            // Only the POST branch fills posted. DownloadFileAsync has already written its file to
            // path.
            if (posted != null)
                File.WriteAllBytes(path, posted);

            MonitoredDownload.OnComplete(fileName);
            return path;
        }

        public string UploadFilesToRemoteUrlSingle(string url, string filekey, string file, NameValueCollection nvc)
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            files.Add(filekey, file);
            // Sends the single file under filekey, with no referer.
            return UploadFilesToRemoteUrlDouble(url, files, nvc, string.Empty);
        }

        /// <summary>
        /// Posts the nvc fields, then each file under its key, as multipart/form-data.
        /// </summary>
        public string UploadFilesToRemoteUrlDouble(string url, Dictionary<string, string> files, NameValueCollection nvc, string referer)
        {
            // Builds the boundary from the clock's ticks in hexadecimal, so each call gets a new
            // one. The same string separates the parts, closes the body and goes into the
            // Content-Type header.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            MemoryStream body = new MemoryStream();

            if (nvc != null)
            {
                foreach (string key in nvc.Keys)
                {
                    // Each field becomes "--boundary", a Content-Disposition line, a blank line,
                    // then the value and CRLF. For a field tos=1 that gives name="tos", then
                    // "\r\n\r\n1\r\n".
                    WriteText(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + key + "\"\r\n\r\n" + nvc[key] + "\r\n");
                }
            }

            foreach (KeyValuePair<string, string> file in files)
            {
                // Only the file's name goes into the header. Its bytes follow unencoded, and the
                // CRLF written after them ends the part.
                WriteText(body, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + file.Key + "\"; filename=\"" + Path.GetFileName(file.Value) + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                byte[] bytes = File.ReadAllBytes(file.Value);
                body.Write(bytes, 0, bytes.Length);
                WriteText(body, "\r\n");
            }

            // The closing boundary has two extra dashes, which tells the server that no parts
            // follow.
            WriteText(body, "--" + boundary + "--\r\n");

            Headers[HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
            if (!string.IsNullOrEmpty(referer))
                Headers[HttpRequestHeader.Referer] = referer;
            try
            {
                // UploadData sends the prebuilt body bytes unchanged. The response bytes are
                // decoded with this client's Encoding.
                return Encoding.GetString(UploadData(url, "POST", body.ToArray()));
            }
            finally
            {
                Headers.Remove(HttpRequestHeader.ContentType);
                Headers.Remove(HttpRequestHeader.Referer);
            }
        }

        private void WriteText(Stream stream, string text)
        {
            // Uses the client's Encoding property, so field names, values and part headers share
            // one encoding, while file contents are written raw.
            byte[] bytes = Encoding.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
