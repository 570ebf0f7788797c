/*
 * Starts a Python FTP script for each address that needs one and keeps those processes alive until
 * xUnit disposes the fixture. The constructor locates the script, then for each address launches
 * python3 with the address as argument, passes the decoder folder in TUCSON_STANDIN_DIR, captures
 * stdout and stderr, and blocks until port 21 at that address accepts a TCP connection. If a start
 * fails, the scripts already running are killed before the exception leaves the constructor.
 * FtpCollection lets the tests of one collection share a single instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

namespace Dranetia.Phoenix.UI.Tucson.Tests
{
    /// <summary>
    /// The stand-in decoders' FTP service (stubs/decoder_ftp.py, port 21, so run as root), one script per address that
    /// the tests of the collection use, serving TestEnvironment.DecoderFolder; stopped when the collection ends.
    /// </summary>
    public sealed class FtpService : IDisposable
    {
        public const string UpdateAddress = "127.0.0.2", NoUpdateAddress = "127.0.0.80", LogAddress = "127.0.0.81";
        private readonly List<Process> _processes = new List<Process>();

        public FtpService()
        {
            var script = FindScript();
            try
            {
                // NoUpdateAddress gets no service, so nothing answers FTP there.
                foreach (var address in new[] { UpdateAddress, LogAddress })
                {
                    Start(script, address);
                }
            }
            catch
            {
                // Kills the processes started before the failure; the bare throw rethrows the
                // original exception unchanged.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Only processes still running are killed, and each gets up to 5000 ms to exit.
            foreach (var process in _processes.Where(p => !p.HasExited))
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }

        private void Start(string script, string address)
        {
            // Checked first because a server already on port 21 would make the wait below succeed
            // at once against the wrong service.
            if (Answers(address))
            {
                throw new InvalidOperationException($"Another service listens on {address}:21 (an FTP service left from an earlier run?).");
            }

            var info = new ProcessStartInfo("/usr/bin/python3", $"\"{script}\" {address}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["TUCSON_STANDIN_DIR"] = TestEnvironment.DecoderFolder;
            var output = new StringBuilder();
            var process = Process.Start(info);
            // Recorded before waiting, so that a script that never answers is still killed by
            // Dispose.
            _processes.Add(process);
            // Output events arrive on other threads, hence the lock; the collected text goes into
            // the error thrown if the start fails.
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            WaitUntilAnswering(process, address, output);
        }

        private static void WaitUntilAnswering(Process process, string address, StringBuilder output)
        {
            // Polls every 100 ms for up to 15 seconds and stops early if the script has already
            // exited.
            for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline && !process.HasExited; Thread.Sleep(100))
            {
                if (Answers(address))
                {
                    return;
                }
            }

            // Reached on timeout or early exit; the lock is needed because the output handlers may
            // still be appending.
            lock (output)
            {
                throw new InvalidOperationException($"The FTP service for {address} did not start (port 21 needs root):\n{output}");
            }
        }

        private static bool Answers(string address)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // Any accepted connection counts as answering; a refused one throws
                    // SocketException and yields false.
                    client.Connect(address, 21);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Looks above the test assembly, then above this source file (for builds outside the repository).</summary>
        private static string FindScript([CallerFilePath] string source = "")
        {
            var starts = new[] { Path.GetDirectoryName(typeof(FtpService).Assembly.Location), Path.GetDirectoryName(source) };
            // Walks up from the assembly folder first, then from the source folder, and returns
            // the first stubs/decoder_ftp.py that exists.
            return starts.SelectMany(start => Ancestors(new DirectoryInfo(start)))
                       .Select(dir => Path.Combine(dir.FullName, "stubs", "decoder_ftp.py"))
                       .FirstOrDefault(File.Exists)
                   ?? throw new FileNotFoundException("stubs/decoder_ftp.py not found above the test assembly.");
        }

        private static IEnumerable<DirectoryInfo> Ancestors(DirectoryInfo dir)
        {
            // Yields the directory itself, then each parent up to the root, where Parent is null.
            for (; dir != null; dir = dir.Parent)
            {
                yield return dir;
            }
        }
    }

    [CollectionDefinition(Name)]
    public class FtpCollection : ICollectionFixture<FtpService>
    {
        /// <summary>
        /// The name that test classes pass to [Collection] to share this fixture.
        /// </summary>
        public const string Name = "Decoder FTP service";
    }
}
