using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QuickCast.Tests
{
    /// <summary>
    /// dnsmasq on a free loopback port, serving stubs/repeaters.conf and a few odd records, with the
    /// dnsapi.dll stand-in pointed at it.
    /// </summary>
    public sealed class RepeaterServer : IDisposable
    {
        private readonly string _pidFile = Path.GetTempFileName();

        public RepeaterServer()
        {
            var port = FreePort();
            Address = "127.0.0.1:" + port;
            var arguments = "--conf-file=" + Path.Combine(AppContext.BaseDirectory, "repeaters.conf")
                + " --port=" + port + " --listen-address=127.0.0.1 --bind-interfaces"
                + " --no-resolv --no-hosts --pid-file=" + _pidFile
                // Under _edge: an instance without SRV, and one repeater advertised twice.
                + " --ptr-record=_edge._tcp.local,lost._edge._tcp.local"
                + " --ptr-record=_edge._tcp.local,twin-1._edge._tcp.local"
                + " --srv-host=twin-1._edge._tcp.local,repeater-a.local,5500"
                + " --ptr-record=_edge._tcp.local,twin-2._edge._tcp.local"
                + " --srv-host=twin-2._edge._tcp.local,repeater-a.local,5500"
                // Under _bare: a repeater whose host has no A record.
                + " --ptr-record=_bare._tcp.local,bare._bare._tcp.local"
                + " --srv-host=bare._bare._tcp.local,bare.local,5600";
            Process.Start(new ProcessStartInfo("dnsmasq", arguments) { UseShellExecute = false }).Dispose();
            // dnsmasq writes its pid file once it listens and has gone to the background. Mono's
            // WaitForExit can miss the exit of a short-lived child, so the file is watched instead.
            for (var waited = 0; new FileInfo(_pidFile).Length == 0; waited += 100)
            {
                Assert.True(waited < 10000, "dnsmasq did not start.");
                Thread.Sleep(100);
            }
            Environment.SetEnvironmentVariable("DNSAPI_SERVER", Address);
        }

        public string Address { get; }

        public void Dispose()
        {
            using (var dnsmasq = Process.GetProcessById(int.Parse(File.ReadAllText(_pidFile).Trim()))) dnsmasq.Kill();
            File.Delete(_pidFile);
        }

        /// <summary>A loopback UDP port that nothing listens on.</summary>
        public static int FreePort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
    }

    public sealed class DiscoveryTests : IClassFixture<RepeaterServer>
    {
        private readonly RepeaterServer _server;
        private readonly List<string> _log = new List<string>();

        public DiscoveryTests(RepeaterServer server)
        {
            _server = server;
        }

        /// <summary>One discovery pass, with results applied inline as no UI is involved.</summary>
        private async Task<RepeaterDiscovery> DiscoverAsync(string serviceType)
        {
            var discovery = new RepeaterDiscovery(action => action()) { ServiceType = serviceType };
            discovery.Log += _log.Add;
            await discovery.DiscoverAsync();
            return discovery;
        }

        private static string[] Listed(RepeaterDiscovery discovery)
        {
            return discovery.Found.Select(e => e.Name + " " + e.Address).OrderBy(s => s).ToArray();
        }

        [Fact]
        public async Task DiscoverFindsBothRepeaters()
        {
            var discovery = await DiscoverAsync(AppSettings.DefaultServiceType);
            Assert.Equal(new[] { "site-a 127.0.0.1:5500", "site-b 127.0.0.2:5901" }, Listed(discovery));
            Assert.Contains("Found site-a -> 127.0.0.1:5500", _log);
        }

        [Fact]
        public async Task ServiceTypeWithoutRecordsSaysSo()
        {
            // The type is normalized to .local before the search.
            var discovery = await DiscoverAsync("_none._tcp.");
            Assert.Empty(discovery.Found);
            Assert.Equal(new[] { "Searching for _none._tcp.local ...", "No repeaters on this network - use Manual." }, _log);
        }

        [Fact]
        public async Task SilentServerFailsTheSearch()
        {
            Environment.SetEnvironmentVariable("DNSAPI_SERVER", "127.0.0.1:" + RepeaterServer.FreePort());
            try
            {
                var discovery = await DiscoverAsync(AppSettings.DefaultServiceType);
                Assert.Empty(discovery.Found);
                Assert.StartsWith("Search failed: ", _log.Last());
            }
            finally
            {
                Environment.SetEnvironmentVariable("DNSAPI_SERVER", _server.Address);
            }
        }

        [Fact]
        public async Task OddRecordsAreSkippedMergedOrCompleted()
        {
            // lost has no SRV; twin-1 and twin-2 name one target and port.
            var edge = await DiscoverAsync("_edge._tcp.local");
            Assert.Equal("127.0.0.1:5500", Assert.Single(edge.Found).Address);
            // Without an A record the SRV target stands in for the address.
            var bare = await DiscoverAsync("_bare._tcp.local");
            Assert.Equal(new[] { "bare bare.local:5600" }, Listed(bare));
        }

        [Fact]
        public void DiscoverFillsTheRepeaterBox()
        {
            Ui.Run(async form =>
            {
                var repeater = Ui.Find<ComboBox>(form, "Repeater");
                var discover = Ui.Find<Button>(form, "Discover repeaters");
                discover.PerformClick();
                await Ui.Until(() => repeater.Items.Count == 2, "The repeaters were not listed.");
                Assert.StartsWith("Found ", Ui.Banner(form));
                // Typing part of an address narrows the list.
                repeater.Text = "0.2";
                Assert.Equal(new object[] { "127.0.0.2:5901" }, repeater.Items.Cast<object>());
                // A single repeater found fills the empty box.
                repeater.Text = string.Empty;
                Ui.Find<Button>(form, "Settings").PerformClick();
                Ui.Find<TextBox>(form, "Service type").Text = "_edge._tcp";
                Ui.Find<Button>(form, "Back").PerformClick();
                discover.PerformClick();
                await Ui.Until(() => repeater.Text == "127.0.0.1:5500", "The single repeater was not filled in.");
            });
        }
    }
}
