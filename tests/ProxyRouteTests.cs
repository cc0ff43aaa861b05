/*
 * Integration tests that create a real network adapter, put a proxy entry for the first lab
 * terminal into the static ProxyUsbCtList, start a background worker, then fire NcmState add and
 * remove events and check the effect through real TCP and UDP sockets bound to the adapter's
 * address. Each test first clears the shared list with Remove and adds its own entries, so no test
 * depends on what an earlier one left behind. Workers are stopped in finally blocks and adapters
 * are deleted on dispose, even when an assertion fails.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRIRENEX.UsbProxy.Components.Pages;
using BRIRENEX.UsbProxy.Controls;
using BRIRENEX.UsbProxy.Services;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using UsbProxy;
using Xunit;

/// <summary>
/// Routes from a WireGuard stand-in adapter to the lab's terminal 1, as the workers build them
/// from the terminal events.
/// </summary>
public class ProxyRouteTests
{
    /// <summary>
    /// Every test routes to the first lab terminal, and its Name is the value passed to the
    /// NcmState events and expected back in the discovery answer.
    /// </summary>
    static readonly Lab.Terminal Kt = Lab.Terminals[0];

    [Fact]
    public async Task TcpRouteFollowsActivationFillsTheConnectorAndTurnsTheTunnelDotGreen()
    {
        using var wg = new WireGuardAdapter("wgtcp", "10.201.1.1");
        var proxy = new ProxyKon { adapter = "wgtcp", adapterIpAddress = "10.201.1.1", adapterPort = 4742 };
        ProxyUsbCtList.Remove();
        ProxyUsbCtList.Add(Kt.Entry(proxy));
        var manager = new TcpProxyManager();
        var worker = new TcpProxyWorker(manager);
        await worker.StartAsync(default);
        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // The page is given the same manager instance the worker uses, so the rendered table shows
        // the state this worker changes.
        ui.Services.AddSingleton(manager);
        ui.Services.AddSingleton(new UdpProxyManager());
        try
        {
            // The asserts right after this call show the add event marks the entry activated
            // before it returns, so the test needs no polling here.
            NcmState.OnKtAdd(Kt.Name, "10.201.1.1");
            Assert.True(proxy.activated);
            var page = ui.Render<Proxy>();

            // The client connects from the adapter's own address to port 443 on it. The echo shows
            // traffic is relayed, and the flags show the worker set tunnel443 and stored the
            // client address as konIpAddress.
            using (var tunnel = await Connect(wg.Ip, wg.Ip, 443))
            {
                Assert.Equal("ping", await Echo(tunnel, "ping"));
                Assert.True(proxy.tunnel443);
                Assert.Equal("10.201.1.1", proxy.konIpAddress);
                // WaitForAssertion retries because the page renders again after the tunnel opens,
                // not at once. Exactly one green dot is expected because the list holds one
                // proxied entry.
                page.WaitForAssertion(() => Assert.Single(page.FindAll("tbody .green-dot")));
                Assert.Contains("10.201.1.1</td>", page.Find("tbody tr").InnerHtml);
            }
            // The test polls until tunnel443 is cleared after the client closes, so the check on
            // port 4742 starts from a closed 443 tunnel.
            await Lab.Until(() => !proxy.tunnel443);
            // adapterPort 4742 opens a second listener, and an open connection on it sets the
            // separate tunnel flag.
            using (var tunnel = await Connect(wg.Ip, wg.Ip, 4742))
            {
                Assert.Equal("pong", await Echo(tunnel, "pong"));
                Assert.True(proxy.tunnel);
            }

            // Re-adding the route takes the connector address now stored: other clients are refused.
            NcmState.OnKtRemove(Kt.Name, "10.201.1.1");
            Assert.False(proxy.activated);
            NcmState.OnKtAdd(Kt.Name, "10.201.1.1");
            // This client is bound to the terminal's adapter address, not the stored connector
            // address, so the connection is closed and Echo returns an empty string.
            using (var other = await Connect(IPAddress.Parse(Kt.AdapterIp), wg.Ip, 443))
                Assert.Equal("", await Echo(other, "ping"));
            using var open = await Connect(wg.Ip, wg.Ip, 443);
            Assert.Equal("ping", await Echo(open, "ping"));

            // Switching the adapter off closes the open tunnel and the listeners.
            NcmState.OnKtRemove(Kt.Name, "10.201.1.1");
            // After the remove event the open connection is closed, so Echo returns empty, and a
            // new connect throws SocketException because no listener remains.
            Assert.Equal("", await Echo(open, "ping"));
            await Assert.ThrowsAnyAsync<SocketException>(() => Connect(wg.Ip, wg.Ip, 443));
        }
        finally
        {
            // Stopping the worker in finally ends its listeners even when an assertion above
            // fails.
            await worker.StopAsync(default);
        }
    }

    [Fact]
    public async Task UdpRouteCarriesTheDiscoveryRequestToTheTerminalAndItsAnswerBack()
    {
        using var wg = new WireGuardAdapter("wgudp", "10.201.2.1");
        ProxyUsbCtList.Remove();
        ProxyUsbCtList.Add(Kt.Entry(new ProxyKon { adapter = "wgudp", adapterIpAddress = "10.201.2.1", adapterPort = 4742 }));
        var worker = new UdpProxyWorker(new UdpProxyManager());
        await worker.StartAsync(default);
        try
        {
            NcmState.OnKtAdd(Kt.Name, "10.201.2.1");
            using var client = new UdpClient(new IPEndPoint(wg.Ip, 0));
            var own = (IPEndPoint)client.Client.LocalEndPoint!;
            // The request carries the sender socket's own address and port and is sent to the
            // adapter's port 4742.
            await client.SendAsync(ServicePackager.PackageService(own.Address, (ushort)own.Port), new IPEndPoint(wg.Ip, 4742));
            var answer = await client.ReceiveAsync(new CancellationTokenSource(5000).Token);
            var analyzed = ServicePackager.AnalyzeServicePackage(answer.Buffer);
            Assert.Equal(0xA1, answer.Buffer[0]);
            Assert.Equal(Kt.Name, analyzed.sicctTerminalname);
            Assert.Equal("10.201.2.1", analyzed.ipAddress);

            // A request whose payload names another address than its sender is dropped.
            await client.SendAsync(ServicePackager.PackageService(IPAddress.Parse(Kt.AdapterIp), (ushort)own.Port), new IPEndPoint(wg.Ip, 4742));
            // No reply is expected, so ReceiveAsync is cancelled after two seconds and
            // OperationCanceledException is the expected outcome.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await client.ReceiveAsync(new CancellationTokenSource(2000).Token));

            // The entry is removed with a null address. A valid request then gets no reply, and
            // any exception from the receive is accepted.
            NcmState.OnKtRemove(Kt.Name, null);
            await client.SendAsync(ServicePackager.PackageService(own.Address, (ushort)own.Port), new IPEndPoint(wg.Ip, 4742));
            await Assert.ThrowsAnyAsync<Exception>(async () => await client.ReceiveAsync(new CancellationTokenSource(2000).Token));
        }
        finally
        {
            await worker.StopAsync(default);
        }
    }

    [Fact]
    public async Task FoundTerminalGetsTheFreeDefaultAdapterAndIsRoutedAtOnce()
    {
        using var wg = new WireGuardAdapter("wgdef", "10.201.3.1");
        // The default proxy is static state, so it is reset both before the test and in finally.
        ProxyUsbCtList.ResetDefaultProxy();
        ProxyUsbCtList.AddDefaultProxy(new ProxyKon { adapter = "wgdef", adapterIpAddress = "10.201.3.1", adapterPort = 4742 });
        ProxyUsbCtList.Remove();
        ProxyUsbCtList.Add(Lab.WithoutProxyList());
        var control = new NcmIpMonitorWorkerlControl();
        var monitor = new NcmIpMonitorWorker(control);
        var worker = new TcpProxyWorker(new TcpProxyManager());
        await worker.StartAsync(default);
        await monitor.StartAsync(default);
        try
        {
            // The test polls until the monitor has added exactly one entry beyond the lab
            // terminals.
            await Lab.Until(() => ProxyUsbCtList.Get().Count == Lab.Terminals.Length + 1);
            var found = ProxyUsbCtList.Get().Where(k => k.Proxy != null).ToList();
            // Exactly one found entry must hold the activated default adapter, and the other
            // proxied entry must have a proxy with no adapter name.
            var terminal = Assert.Single(found, k => k.Proxy.Any(p => p.adapter == "wgdef" && p.activated));
            Assert.Null(found.Single(k => k != terminal).Proxy.Single().adapter);
            using var tunnel = await Connect(wg.Ip, wg.Ip, 443);
            Assert.Equal("ping", await Echo(tunnel, "ping"));
            await Lab.Until(() => terminal.Proxy[0].tunnel443);
        }
        finally
        {
            await monitor.StopAsync(default);
            await worker.StopAsync(default);
            ProxyUsbCtList.ResetDefaultProxy();
        }
    }

    [Fact]
    public async Task NewAdapterAddressIsWrittenIntoTheList()
    {
        using var wg = new WireGuardAdapter("wgchg", "10.201.4.1");
        var proxy = new ProxyKon { adapter = "wgchg", adapterIpAddress = "10.201.4.1", adapterPort = 4742 };
        ProxyUsbCtList.Remove();
        ProxyUsbCtList.Add(Kt.Entry(proxy));
        ProxyUsbCtList.Add(Lab.WithoutProxyList());
        var monitor = new AdapterMonitorWorker();
        await monitor.StartAsync(default);
        try
        {
            // The one-second pause gives the monitor time to start before the adapter's address is
            // changed.
            await Task.Delay(1000);
            Lab.Run("ip", new[] { "addr", "flush", "dev", "wgchg" });
            Lab.Run("ip", new[] { "addr", "add", "10.201.4.9/24", "dev", "wgchg" });
            // The list file is rewritten after the address changes in memory: read it once written.
            await Lab.Until(() => File.ReadAllText(Path.Combine(environment.getStdDirectory(), "BRIRENEX.UsbProxy.list")).Contains("10.201.4.9"));
            Assert.Equal("10.201.4.9", proxy.adapterIpAddress);
            // The new address must appear both on the original ProxyKon object and in the list
            // returned by Fetch.
            Assert.Equal("10.201.4.9", ProxyUsbCtList.Fetch().Single(k => k.Proxy != null).Proxy.Single().adapterIpAddress);
        }
        finally
        {
            await monitor.StopAsync(default);
        }
    }

    static async Task<TcpClient> Connect(IPAddress from, IPAddress to, int port)
    {
        // Binding the local end lets a test choose the source address the proxy sees, which the
        // refusal checks rely on. Port 0 lets the system pick a free port.
        var client = new TcpClient(new IPEndPoint(from, 0));
        await client.ConnectAsync(to, port);
        return client;
    }

    /// <summary>Sends the text and gives what comes back, empty when the connection is closed.</summary>
    static async Task<string> Echo(TcpClient client, string text)
    {
        try
        {
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
            var buffer = new byte[64];
            // One read of up to 64 bytes with a five-second timeout. A peer that has closed gives
            // a zero-byte read, which also yields an empty string.
            int n = await stream.ReadAsync(buffer, new CancellationTokenSource(5000).Token);
            return Encoding.ASCII.GetString(buffer, 0, n);
        }
        catch (IOException)
        {
            return "";
        }
    }

    /// <summary>A WireGuard tunnel adapter made by the stubs/wireguard stand-in, removed again after the test.</summary>
    sealed class WireGuardAdapter : IDisposable
    {
        public readonly IPAddress Ip;
        readonly string name;

        /// <summary>
        /// Writes a minimal config with only the address and a /24 prefix to the temp directory and
        /// runs the script under Lab.Root/stubs with /installtunnelservice. A non-zero exit fails
        /// the test and shows the script's output.
        /// </summary>
        public WireGuardAdapter(string name, string ip)
        {
            this.name = name;
            Ip = IPAddress.Parse(ip);
            var conf = Path.Combine(Path.GetTempPath(), name + ".conf");
            File.WriteAllText(conf, $"[Interface]\nAddress = {ip}/24\n");
            var result = Lab.Run(Path.Combine(Lab.Root, "stubs", "wireguard"), new[] { "/installtunnelservice", conf });
            Assert.True(result.ExitCode == 0, result.Output);
        }

        /// <summary>
        /// Deletes the link by name with ip link del. The result is not checked, so a failed delete
        /// does not fail the test.
        /// </summary>
        public void Dispose() => Lab.Run("ip", new[] { "link", "del", name });
    }
}
