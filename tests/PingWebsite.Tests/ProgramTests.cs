using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PingWebsite.Tests
{
    /// <summary>
    /// Loopback servers for the tests: an HTTP server with a good page and a 404 page, an open
    /// TCP port, and a port that was taken and given back, so nothing listens on it.
    /// </summary>
    public sealed class LoopbackServers : IDisposable
    {
        private readonly HttpListener _httpListener = new HttpListener();
        /// <summary>
        /// Port 0 lets the operating system pick a free port. Started in the constructor and never
        /// accepting, it still lets TCP connects complete through its backlog.
        /// </summary>
        private readonly TcpListener _openPortListener = new TcpListener(IPAddress.Loopback, 0);

        public string GoodUrl { get; }
        public string NotFoundUrl { get; }
        public string ClosedPortUrl { get; }
        public string OpenPort { get; }
        public string ClosedPort { get; }

        public LoopbackServers()
        {
            _openPortListener.Start();
            OpenPort = ((IPEndPoint)_openPortListener.LocalEndpoint).Port.ToString();
            // The port is released straight away, so nothing in this fixture listens on it;
            // ClosedPortUrl aims HTTP at that port.
            ClosedPort = TakeFreePort().ToString();
            ClosedPortUrl = $"http://127.0.0.1:{ClosedPort}/good";

            // HttpListener needs a concrete port in its prefix, so a free one is found first;
            // HttpListener prefixes must end in "/".
            string strPrefix = $"http://127.0.0.1:{TakeFreePort()}/";
            _httpListener.Prefixes.Add(strPrefix);
            _httpListener.Start();
            GoodUrl = strPrefix + "good";
            NotFoundUrl = strPrefix + "missing";
            // Serve runs on a pool thread, so the constructor returns while requests are answered
            // in the background.
            Task.Run(Serve);
        }

        /// <summary>
        /// Binds port 0 to get a free number from the operating system, then stops so the caller
        /// can use that port.
        /// </summary>
        private static int TakeFreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }

        private void Serve()
        {
            while (_httpListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives; once Dispose closes the listener
                    // it throws, and the catch ends the loop.
                    context = _httpListener.GetContext();
                }
                catch
                {
                    return;
                }

                // GoodUrl ends in /good and gets the two-line body with the default 200 status;
                // NotFoundUrl ends in /missing and gets 404 with an empty body.
                if (context.Request.Url!.AbsolutePath == "/good")
                {
                    byte[] baBody = Encoding.UTF8.GetBytes("first line\nsecond line\n");
                    context.Response.OutputStream.Write(baBody, 0, baBody.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener wakes the blocked GetContext in Serve so its thread exits.
            _httpListener.Close();
            _openPortListener.Stop();
        }
    }

    public class ProgramTests : IClassFixture<LoopbackServers>
    {
        private const string Usage = "Usage:    PingWebSite";
        private readonly LoopbackServers _servers;

        public ProgramTests(LoopbackServers servers)
        {
            _servers = servers;
        }

        /// <summary>
        /// Runs the built program as its own process, as a user does, since Program keeps its
        /// flags and -p list in static fields.
        /// </summary>
        private static (string strOutput, int nExitCode) Run(params string[] saArguments)
        {
            // Runs "dotnet PingWebsite.dll" from the test output directory, where the program's
            // assembly sits beside the tests.
            ProcessStartInfo psi = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // ArgumentList passes each argument unsplit, so "" and "no such host" reach the
            // program as single arguments.
            psi.ArgumentList.Add("PingWebsite.dll");
            foreach (string strArgument in saArguments)
            {
                psi.ArgumentList.Add(strArgument);
            }

            using Process process = Process.Start(psi)!;
            // Reading all output before WaitForExit keeps a full pipe from stalling the child.
            string strOutput = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (strOutput, process.ExitCode);
        }

        [Fact]
        public void BadArgumentsPrintUsage()
        {
            // No arguments, -p with a server but no port, and -p with a non-numeric port each
            // print usage and exit with 255.
            foreach (string[] saArguments in new[] { new string[0], new[] { "-p", "127.0.0.1" }, new[] { "-p", "127.0.0.1", "abc" } })
            {
                (string strOutput, int nExitCode) = Run(saArguments);
                Assert.Contains(Usage, strOutput);
                Assert.Equal(255, nExitCode);
                // The invalid-port message is expected exactly when there are three arguments, the
                // "abc" case.
                Assert.Equal(saArguments.Length == 3, strOutput.Contains("'abc' is an invalid port number."));
            }
        }

        [Fact]
        public void HttpGet()
        {
            (string strOutput, int nExitCode) = Run(_servers.GoodUrl);
            Assert.Contains("Request SUCCEEDED", strOutput);
            // Without -o the body is not printed; with -o it follows "Response:", each line
            // indented by three spaces.
            Assert.DoesNotContain("first line", strOutput);
            Assert.EndsWith("yes\n", strOutput);
            Assert.Equal(0, nExitCode);

            (strOutput, nExitCode) = Run("-o", _servers.GoodUrl);
            Assert.Contains("Response:\n   first line\n   second line\n", strOutput);
            Assert.Equal(0, nExitCode);

            (strOutput, nExitCode) = Run(_servers.NotFoundUrl);
            Assert.Contains("Request FAILED", strOutput);
            Assert.EndsWith("no\n", strOutput);
            Assert.Equal(255, nExitCode);
        }

        [Fact]
        public void Ping()
        {
            (string strOutput, int nExitCode) = Run("127.0.0.1");
            Assert.Contains("Request SUCCEEDED", strOutput);
            Assert.EndsWith("yes\n", strOutput);
            Assert.Equal(0, nExitCode);

            (strOutput, nExitCode) = Run("");
            Assert.Contains("Caught error", strOutput);
            Assert.Contains("Request FAILED", strOutput);
            Assert.EndsWith("no\n", strOutput);
            Assert.Equal(255, nExitCode);
        }

        [Fact]
        public void StopsAtFirstSiteThatAnswers()
        {
            (string strOutput, int nExitCode) = Run(_servers.ClosedPortUrl, _servers.GoodUrl, "127.0.0.1");
            // The ordered text shows that the closed port failed, the good URL was tried next and
            // succeeded, and "yes" followed at once, so the third site was never pinged.
            Assert.Contains("Request FAILED\nPerforming HTTP GET for URL '" + _servers.GoodUrl + "'\nRequest SUCCEEDED\nyes\n", strOutput);
            Assert.DoesNotContain("Performing ping", strOutput);
            Assert.Equal(0, nExitCode);
        }

        [Fact]
        public void Ports()
        {
            (string strOutput, int nExitCode) = Run("-p", "127.0.0.1", _servers.OpenPort);
            Assert.DoesNotContain("Performing", strOutput);
            Assert.Contains("Opening socket SUCCEEDED", strOutput);
            Assert.EndsWith("yes\n", strOutput);
            Assert.Equal(0, nExitCode);

            // A closed port, a name that does not resolve and a port out of range each fail; the
            // open one is still tried after them.
            (strOutput, nExitCode) = Run("-p", "127.0.0.1", _servers.ClosedPort, "-p", "no such host", _servers.OpenPort,
                "-p", "127.0.0.1", "-1", "-p", "127.0.0.1", _servers.OpenPort);
            Assert.Contains($"port {_servers.ClosedPort}\nError returned:", strOutput);
            // Splitting on the message and subtracting one counts its occurrences: three failures,
            // from the closed port, the unresolved name and port -1.
            Assert.Equal(3, strOutput.Split("Opening socket FAILED").Length - 1);
            // The last open port still succeeds, yet the output ends in "no" with exit code 255
            // because earlier ports failed.
            Assert.Contains($"Opening socket FAILED\nAttempting to open socket on server '127.0.0.1' port {_servers.OpenPort}\nOpening socket SUCCEEDED\nno\n", strOutput);
            Assert.Equal(255, nExitCode);
        }

        [Fact]
        public void PortsWithSites()
        {
            (string strOutput, int nExitCode) = Run("-p", "127.0.0.1", _servers.OpenPort, _servers.NotFoundUrl);
            // The result is "yes" only when both the ports and the sites pass. Here the port opens
            // but the site returns 404, and below the site succeeds but the port is closed.
            Assert.Contains("Opening socket SUCCEEDED", strOutput);
            Assert.EndsWith("no\n", strOutput);
            Assert.Equal(255, nExitCode);

            (strOutput, nExitCode) = Run("-p", "127.0.0.1", _servers.ClosedPort, _servers.GoodUrl);
            Assert.Contains("Request SUCCEEDED", strOutput);
            Assert.EndsWith("no\n", strOutput);
            Assert.Equal(255, nExitCode);
        }

        [Fact]
        public void SilentModePrintsNothing()
        {
            (string strOutput, int nExitCode) = Run("-s", _servers.GoodUrl);
            // -s suppresses all output, including the final line, so only the exit code carries
            // the result.
            Assert.Equal("", strOutput);
            Assert.Equal(0, nExitCode);

            (strOutput, nExitCode) = Run("-s", "-p", "127.0.0.1", _servers.ClosedPort);
            Assert.Equal("", strOutput);
            Assert.Equal(255, nExitCode);
        }
    }
}
