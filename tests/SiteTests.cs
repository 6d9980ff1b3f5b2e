/*
 * Starts the web site with "bash run-site" on a free port and polls Default.aspx until it answers.
 * It then checks that the page contains form1 and that each image the site serves matches the file
 * of the same name in src/DownloadImages. PNG files in that folder are deleted before the run and
 * again afterwards, so a match means this run saved them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace WebScrapper.Tests
{
    public class SiteTests
    {
        [Fact]
        public void DefaultPageSavesTheImagesOfHtmlAspx()
        {
            string site = Path.Combine(StandIn.Root, "002_WebScrapper");
            string images = Path.Combine(site, "src", "DownloadImages");
            foreach (string old in Directory.GetFiles(images, "*.png"))
                File.Delete(old);

            int port = StandIn.FreePort();
            ProcessStartInfo start = new ProcessStartInfo("bash", "run-site") { WorkingDirectory = site, UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = port.ToString();
            Process server = Process.Start(start);
            string url = "http://127.0.0.1:" + port + "/";
            try
            {
                using (WebClient client = new WebClient { Proxy = null })
                {
                    string page = null;
                    // Retries every 500 ms. After 120 failed tries, about a minute, the exception
                    // filter stops catching and the WebException fails the test.
                    for (int i = 0; page == null; i++)
                    {
                        try { page = client.DownloadString(url + "Default.aspx"); }
                        catch (WebException) when (i < 120) { Thread.Sleep(500); }
                    }

                    Assert.Contains("id=\"form1\"", page);
                    foreach (string name in new[] { "one.png", "two.png" })
                        Assert.Equal(client.DownloadData(url + "images/" + name), File.ReadAllBytes(Path.Combine(images, name)));
                }
            }
            finally
            {
                // Sends SIGTERM through kill, then waits for the server process to exit before the
                // saved images are deleted.
                Process.Start("kill", "-TERM " + server.Id).WaitForExit();
                server.WaitForExit();
                foreach (string saved in Directory.GetFiles(images, "*.png"))
                    File.Delete(saved);
            }
        }
    }
}
