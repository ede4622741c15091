/*
 * Drives the program's FTP upload and update check against real local servers: pyftpdlib processes
 * started by FtpServer, and an in-process HttpListener. Each test creates a StandIn, runs the
 * program through it or through ProgramRun.Run, and then checks the printed output, the files that
 * reached the FTP root, and what stayed in StandIn.OutDir. FreePort supplies loopback ports that
 * nothing listens on at the moment of the call. That port serves two purposes: a connection target
 * that must fail, and a port for the HTTP listener. UpdateCheck temporarily rewrites the program's
 * config file and always puts the saved text back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace FenroDor.Tests
{
    /// <summary>
    /// The FTP upload against pyftpdlib servers and the update check against an HTTP server, all
    /// on this machine's loopback.
    /// </summary>
    public class UploadAndUpdateTests
    {
        /// <summary>
        /// Resolved against StandIn.Stubs by going up one directory, so it depends on the stubs
        /// folder sitting next to the tests folder.
        /// </summary>
        private static readonly string Servers = Path.Combine(StandIn.Stubs, "../tests/FenroDor.Tests/servers");

        /// <summary>A pyftpdlib server (Debian's python3-pyftpdlib) serving root, with a folder "dir".</summary>
        private sealed class FtpServer : IDisposable
        {
            /// <summary>
            /// Owned by this object and killed in Dispose, so the server lives exactly as long as
            /// the using block that holds it.
            /// </summary>
            private readonly Process _process;
            public readonly int Port;
            /// <summary>
            /// Collects the server's stderr, one line per event; readers must lock on it because
            /// lines are appended on the event thread.
            /// </summary>
            public readonly StringBuilder Log = new StringBuilder();

            /// <summary>
            /// Blocks until the server prints its port; an empty certfile adds nothing after the
            /// root argument, so the server starts without a certificate.
            /// </summary>
            public FtpServer(string root, string certfile = "")
            {
                // The server root gets a "dir" folder before start, because every test uploads to
                // "/dir/" and then looks for the zip there.
                Directory.CreateDirectory(Path.Combine(root, "dir"));
                ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3", "'" + Path.Combine(Servers, "ftp_server.py") + "' '" + root + "' " + certfile);
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                _process = Process.Start(start);
                // Subscribed and started before the stdout read below, so stderr lines written
                // during startup are already being collected.
                _process.ErrorDataReceived += (sender, e) => { lock (Log) Log.AppendLine(e.Data); };
                _process.BeginErrorReadLine();
                // The first stdout line must be the port number; if the script exits first,
                // ReadLine gives null and int.Parse throws, failing the test at construction.
                Port = int.Parse(_process.StandardOutput.ReadLine());
            }

            public void Dispose()
            {
                // WaitForExit after Kill makes sure the process is gone; the nested usings then
                // dispose the server before the StandIn it serves from.
                _process.Kill();
                _process.WaitForExit();
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port; the listener is stopped at
        /// once, so nothing is listening on the returned port.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void Upload_Anonymous_DeletesZip()
        {
            using (StandIn standIn = new StandIn())
            using (FtpServer server = new FtpServer(Path.Combine(standIn.Root, "ftp")))
            {
                string output;
                standIn.Run(out output, "/upload:ftp://127.0.0.1:" + server.Port + "/dir/");

                Assert.Contains("Upload successful.", output);
                Assert.Single(Directory.GetFiles(Path.Combine(standIn.Root, "ftp", "dir"), "ESVC_*.zip"));
                // An empty OutDir shows that the local zip was removed after the server
                // acknowledged the upload.
                Assert.Empty(Directory.GetFiles(standIn.OutDir));
            }
        }

        [Fact]
        public void Upload_WithCredentials_FallsBackToPlainWhenTlsFails()
        {
            using (StandIn standIn = new StandIn())
            {
                string pem = Path.Combine(standIn.Root, "server.pem");
                // `$0` is the pem path given after the -c script: openssl writes the key into it
                // and the certificate into "$0.crt", and then the certificate is appended, so the
                // single file holds both.
                Process.Start("/bin/sh", "-c 'openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout \"$0\" -out \"$0.crt\" 2>/dev/null && cat \"$0.crt\" >> \"$0\"' " + pem).WaitForExit();
                using (FtpServer server = new FtpServer(Path.Combine(standIn.Root, "ftp"), pem))
                {
                    string output;
                    standIn.Run(out output, "/upload:ftp://127.0.0.1:" + server.Port + "/dir/", "/username:user", "/password:secret");

                    Assert.Contains("Upload successful.", output);
                    Assert.Single(Directory.GetFiles(Path.Combine(standIn.Root, "ftp", "dir"), "ESVC_*.zip"));
                    Assert.Empty(Directory.GetFiles(standIn.OutDir));
                    // The first session ended at the refused certificate, before any logon.
                    string log = "";
                    // Polls for up to 50 × 100 ms = 5 s, because stderr lines arrive
                    // asynchronously and may trail the program's exit.
                    for (int i = 0; i < 50 && !log.Contains("logged in"); i++, Thread.Sleep(100))
                        lock (server.Log) log = server.Log.ToString();
                    // Split count minus one is the number of occurrences; for example "a X b X c"
                    // gives three pieces, so two sessions. Two opened sessions with one logon
                    // means the TLS attempt was abandoned and a plain session logged in.
                    Assert.Equal(2, log.Split(new[] { "FTP session opened" }, StringSplitOptions.None).Length - 1);
                    Assert.Equal(1, log.Split(new[] { "logged in" }, StringSplitOptions.None).Length - 1);
                }
            }
        }

        [Fact]
        public void Upload_NoServer_PrintsErrorAndKeepsZip()
        {
            using (StandIn standIn = new StandIn())
            {
                string output;
                // Nothing listens on this port, so the connection is refused and the upload has to
                // fail.
                standIn.Run(out output, "/upload:ftp://127.0.0.1:" + FreePort() + "/dir/");

                Assert.Contains("WebException: ", output);
                Assert.DoesNotContain("Upload successful.", output);
                // After a failed upload the zip is left in place rather than deleted.
                Assert.NotNull(standIn.Zip);
            }
        }

        [Theory]
        [InlineData("9.9.9.9", false)]  // a newer version: the run ends with the download link
        [InlineData("1.0.0.0", true)]   // this version: the run goes on
        [InlineData(null, true)]        // no server: traced, the run goes on
        public void UpdateCheck(string newest, bool runGoesOn)
        {
            // Points at the built program's own config file; its content is saved first so the
            // finally block can restore it whatever the outcome.
            string config = Path.Combine(StandIn.Stubs, "../src/bin/Debug/net48/FenroDor.exe.config");
            string saved = File.ReadAllText(config);
            int port = FreePort();
            HttpListener listener = new HttpListener();
            try
            {
                // Replaces the whole config with one appSetting, so UpdateInfoUrl points at the
                // chosen loopback port.
                File.WriteAllText(config, "<configuration><appSettings><add key='UpdateInfoUrl' value='http://127.0.0.1:" + port + "/version.txt'/></appSettings></configuration>");
                if (newest != null)
                {
                    listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    listener.Start();
                    // Serves exactly one request on a background thread: the first line of the
                    // body is the version, and the second is the download link.
                    new Thread(() =>
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = Encoding.ASCII.GetBytes(newest + "\r\nhttp://127.0.0.1/download/newest.zip\r\n");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }).Start();
                }

                using (StandIn standIn = new StandIn())
                {
                    string output;
                    // Run is called without /upload, so the only network traffic is the update
                    // check; the exit code is 0 in all three cases, including the one that stops
                    // at the link.
                    Assert.Equal(0, ProgramRun.Run(out output, standIn.Env, standIn.Root, "/outdir:" + standIn.OutDir));

                    // These three checks must all agree: either "Done." appears with exactly one
                    // output file, or the download link is printed instead.
                    Assert.Equal(runGoesOn, output.Contains("Done."));
                    Assert.Equal(runGoesOn, Directory.GetFiles(standIn.OutDir).Length == 1);
                    Assert.Equal(!runGoesOn, output.Contains("http://127.0.0.1/download/newest.zip"));
                }
            }
            finally
            {
                // Restored before the listener is closed; in the null case the listener was never
                // started, so IsListening is false and it is left alone.
                File.WriteAllText(config, saved);
                if (listener.IsListening)
                    listener.Close();
            }
        }
    }
}
