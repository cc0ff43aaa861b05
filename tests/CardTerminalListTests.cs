/*
 * Tests the stored terminal list through its file, and tests the active adapter lookup. The first
 * test stores one entry with an activated proxy, reloads it with Fetch and compares every field.
 * It then checks that a null document loads as an empty list. The second test checks that
 * GetActiveAdapters lists every test terminal's adapter, leaves out lo, and filters either by
 * adapter name or by excluded address.
 */
using UsbProxy;
using Xunit;

public class CardTerminalListTests
{
    [Fact]
    public void ListSurvivesARestartWithItsTerminalsAdaptersAndActivation()
    {
        var kt = Lab.Terminals[0];
        // Remove without arguments empties the list, so the test starts from a known state.
        ProxyUsbCtList.Remove();
        ProxyUsbCtList.Add(kt.Entry(new ProxyKon { adapter = "wg1", adapterDescription = "Tunnel", adapterIpAddress = "10.201.5.1", adapterPort = 4743, konIpAddress = "10.201.5.7", tunnel = true }));
        // Activation is looked up by terminal name and proxy adapter name, here the single wg1
        // entry.
        ProxyUsbCtList.ActivateKon(kt.Name, "wg1");

        // Fetch is what the service runs at its start.
        var reloaded = Assert.Single(ProxyUsbCtList.Fetch());
        Assert.Equal((kt.Name, kt.Mac, kt.Ip, 4742), (reloaded.Ct.deviceName, reloaded.Ct.macAddress, reloaded.Ct.ipAddress, reloaded.Ct.port));
        Assert.Equal((kt.Adapter, kt.AdapterIp, 4742, false), (reloaded.Ncm.adapter, reloaded.Ncm.adapterIpAddress, reloaded.Ncm.adapterPort, reloaded.Ncm.connected));
        var proxy = Assert.Single(reloaded.Proxy);
        Assert.Equal(("wg1", "Tunnel", "10.201.5.1", 4743, "10.201.5.7", true, false),
            (proxy.adapter, proxy.adapterDescription, proxy.adapterIpAddress, proxy.adapterPort, proxy.konIpAddress, proxy.activated, proxy.tunnel));

        // A list file holding a null document loads as an empty list that takes terminals again.
        File.WriteAllText(Path.Combine(environment.getStdDirectory(), "BRIRENEX.UsbProxy.list"), "null");
        Assert.Empty(ProxyUsbCtList.Fetch());
        ProxyUsbCtList.Add(kt.Entry());
        Assert.Single(ProxyUsbCtList.Fetch());
    }

    [Fact]
    public void ActiveAdaptersAreListedAndFilteredByNameAndAddress()
    {
        var all = NetworkAdapter.GetActiveAdapters(null, null);
        foreach (var kt in Lab.Terminals)
            Assert.Contains(all, a => a.Adapter == kt.Adapter && a.IPAddress.ToString() == kt.AdapterIp);
        Assert.DoesNotContain(all, a => a.Adapter == "lo");

        // Passing a name list as the first argument narrows the result to exactly that adapter.
        Assert.Equal(Lab.Terminals[1].Adapter, Assert.Single(NetworkAdapter.GetActiveAdapters(new[] { Lab.Terminals[1].Adapter }, null)).Adapter);

        // The second argument excludes adapters by IP address. Excluding the first terminal's
        // adapter address drops that adapter and keeps the other one.
        var rest = NetworkAdapter.GetActiveAdapters(null, new[] { Lab.Terminals[0].AdapterIp });
        Assert.DoesNotContain(rest, a => a.Adapter == Lab.Terminals[0].Adapter);
        Assert.Contains(rest, a => a.Adapter == Lab.Terminals[1].Adapter);
    }
}
