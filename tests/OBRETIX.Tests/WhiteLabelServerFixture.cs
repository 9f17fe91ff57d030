/*
 * Starts a test server process from another project's build output on a free loopback port and
 * blocks until the process prints a line containing "listening on". Every standard-output line is
 * appended under a lock to one shared buffer, which Output reads, so tests can inspect what the
 * server printed. Dispose kills the process and its children.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace OBRETIX.Tests
{
    /// <summary>
    /// Runs the built white-label server stand-in on a free loopback port and keeps what it prints.
    /// </summary>
    public sealed class WhiteLabelServerFixture : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public string Site { get; }

        public string Output
        {
            get { lock (this.output) { return this.output.ToString(); } }
        }

        public WhiteLabelServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the operating system pick a free port; the listener is stopped right
            // away so the server process can bind that same port.
            this.Site = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();

            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            var root = bin;
            // Walks up from the test binary folder until it reaches the folder holding the
            // solution file.
            while (!File.Exists(Path.Combine(root.FullName, "OBRETIX.sln")))
            {
                root = root.Parent;
            }
            // Reuses the test output's last two folder names, so bin/Debug/<framework> for the
            // tests maps to stubs/WhiteLabelServer/bin/Debug/<framework>.
            var dll = Path.Combine(root.FullName, "stubs", "WhiteLabelServer", "bin", bin.Parent.Name, bin.Name, "WhiteLabelServer.dll");
            var started = new TaskCompletionSource<bool>();
            this.process = new Process { StartInfo = new ProcessStartInfo("dotnet") { ArgumentList = { dll, this.Site }, RedirectStandardOutput = true } };
            this.process.OutputDataReceived += (sender, e) =>
            {
                // Data is null when the stream ends, so that event appends an empty line.
                lock (this.output) { this.output.AppendLine(e.Data); }
                if (e.Data != null && e.Data.Contains("listening on"))
                {
                    started.TrySetResult(true);
                }
            };
            this.process.Start();
            this.process.BeginOutputReadLine();
            // If no ready line arrives within 30 seconds, the process is killed and the captured
            // output goes into the exception message.
            if (!started.Task.Wait(TimeSpan.FromSeconds(30)))
            {
                this.Dispose();
                throw new InvalidOperationException("The white-label server stand-in did not start: " + this.Output);
            }
        }

        public void Dispose()
        {
            this.process.Kill(true);
            this.process.Dispose();
        }
    }
}
