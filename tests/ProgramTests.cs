/*
 * Runs built console programs under Mono through the StandIn fixture, which acts as their HTTP
 * proxy, and gives each test a fresh temporary folder as the working directory. One test checks
 * that the scrapper test program saves Toolkit.zip into that folder and prints the forum's answer.
 * The others run the uploader example for each listed site, with or without credentials, and fetch
 * the printed link to compare it byte for byte with the uploaded file, or check that a wrong
 * password yields no link.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WebScrapper.Tests
{
    /// <summary>
    /// Tests in this collection share one StandIn instance, so the proxy process starts once for
    /// all of them.
    /// </summary>
    [Collection("stand-in")]
    public class ProgramTests : IDisposable
    {
        private readonly StandIn web;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "scrapper-" + Guid.NewGuid().ToString("N"));

        public ProgramTests(StandIn web)
        {
            this.web = web;
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ConsoleProgramSavesTheToolkitAndPrintsTheForumAnswer()
        {
            string output;
            Assert.Equal(0, web.Run("WebScrapperTest.exe", string.Empty, folder, out output));
            // Splitting on '\n' with RemoveEmptyEntries drops the empty string after the final
            // newline.
            string[] lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            Assert.EndsWith("Toolkit.zip", lines[0]);
            // The first line is the saved file's full path, inside the working folder.
            Assert.StartsWith(folder, lines[0]);
            Assert.Equal(File.ReadAllBytes(Path.Combine(StandIn.Root, "stubs/web/downloads.example/Content/TOOLKIT/Toolkit.zip")),
                File.ReadAllBytes(lines[0]));
            Assert.Equal("Wrong user name or password.", lines[1]);
        }

        [Theory]
        [InlineData("BitShare")]
        [InlineData("DepositFiles")]
        [InlineData("FileCloudWS")]
        [InlineData("FileDefend")]
        [InlineData("FileSwap")]
        [InlineData("HipFile")]
        [InlineData("SendMyWay")]
        [InlineData("SendSpace")]
        [InlineData("ShareBeast")]
        [InlineData("TusFiles")]
        [InlineData("UpToBox")]
        [InlineData("Upafile")]
        [InlineData("UploadCore")]
        [InlineData("Uppit")]
        [InlineData("YourFileLink")]
        [InlineData("BayFiles", "demo", "demo-password")]
        [InlineData("FileCloudIO", "demo", "demo-password")]
        [InlineData("FileFactory", "alice", "wonderland")]
        [InlineData("HotFile", "demo", "demo-password")]
        [InlineData("MediaFire", "demo", "demo-password")]
        [InlineData("RapidGator", "alice", "wonderland")]
        [InlineData("SlingFile", "demo", "demo-password")]
        public void UploaderReturnsALinkThatGivesTheFileBack(string site, string user = null, string password = null)
        {
            string file = Path.Combine(folder, "upload.bin");
            // 5000 bytes, each the low byte of i*31. For example, index 9 gives 279, stored as 23.
            byte[] bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 31)).ToArray();
            File.WriteAllBytes(file, bytes);

            string output;
            // The arguments follow the example's usage: the site, then the optional user and
            // password, then the file.
            Assert.Equal(0, web.Run("Example.exe", site + (user == null ? "" : " " + user + " " + password) + " " + file, folder, out output));
            // The first printed line is the link. Trim removes a trailing '\r' before fetching.
            Assert.Equal(bytes, web.Fetch(output.Split('\n')[0].Trim()));
        }

        [Fact]
        public void AccountUploaderGivesNoLinkForAWrongPassword()
        {
            string file = Path.Combine(folder, "upload.bin");
            File.WriteAllText(file, "x");
            string output;
            // Here the exit code must be nonzero and the output must contain no link.
            Assert.NotEqual(0, web.Run("Example.exe", "HotFile demo wrong " + file, folder, out output));
            Assert.DoesNotContain("http://", output);
        }
    }
}
