using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WebScrapper.Tests
{
    /// <summary>
    /// Starts stubs/web.py, the stand-in web, on a free port for the tests of the programs' starts.
    /// </summary>
    public class StandIn : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string Proxy;
        private readonly Process process;

        public StandIn()
        {
            int port = FreePort();
            process = Process.Start(new ProcessStartInfo("python3", "stubs/web.py " + port)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // It prints its address once its certificate authority is made and it listens.
            process.StandardOutput.ReadLine();
            Proxy = "http://127.0.0.1:" + port;
        }

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "web.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        /// <summary>
        /// Runs a program of the build under Mono with the stand-in as its proxy and stdin closed;
        /// returns its exit code and what it printed.
        /// </summary>
        public int Run(string program, string arguments, string workingDirectory, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + " " + arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["http_proxy"] = Proxy;
            start.EnvironmentVariables["no_proxy"] = "127.0.0.1,localhost";
            using (Process run = Process.Start(start))
            {
                run.StandardInput.Close();
                output = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                return run.ExitCode;
            }
        }

        public byte[] Fetch(string link)
        {
            using (WebClient client = new WebClient { Proxy = new WebProxy(Proxy) })
                return client.DownloadData(link);
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
