/*
 * Renders the proxy page with bUnit on three stored terminals. It checks sorting and copying of
 * the adapter rows, the connection dialog that edits and stores a terminal's proxy entries,
 * Ctrl-click editing of a port, and the switches that activate an adapter and start or stop the
 * proxy. Each terminal spans one row per proxy entry, with its name cell carrying rowspan, and the
 * entry stored without a proxy list gets no row. The last test starts the real TCP and UDP
 * workers, so routes can be read from the manager.
 */
using Bunit;
using BRIRENEX.UsbProxy.Components.Pages;
using BRIRENEX.UsbProxy.Controls;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using UsbProxy;
using Xunit;

/// <summary>
/// The proxy page "/Proxy" as the program joins it, inside the lab: the adapters offered are the
/// lab's, and the switches go through the real proxy workers.
/// </summary>
public class ProxyPageTests : BunitContext
{
    /// <summary>
    /// Fresh managers for each test, registered as singletons so the page and the workers share
    /// them.
    /// </summary>
    private readonly TcpProxyManager tcp = new();
    private readonly UdpProxyManager udp = new();
    /// <summary>
    /// Kt's adapter serves as KT-Labor's first proxy, and Other's adapter serves as Kt's proxy, so
    /// both adapters are in use from the start.
    /// </summary>
    private static readonly Lab.Terminal Kt = Lab.Terminals[0];
    private static readonly Lab.Terminal Other = Lab.Terminals[1];

    public ProxyPageTests()
    {
        Services.AddSingleton(new NcmIpMonitorWorkerlControl());
        Services.AddSingleton(tcp);
        Services.AddSingleton(udp);
        JSInterop.SetupVoid("navigator.clipboard.writeText", _ => true);
        // Rows: KT-Labor on ncm1 (active, tunnel up) and without adapter, then the lab terminal
        // offered on the other terminal's NCM adapter. KT-Alt, stored without proxy list, has none.
        ProxyUsbCtList.Remove();
        ProxyUsbCtList.Add(Lab.Entry("KT-Labor", "02:00:00:00:00:0B", "169.254.10.2", "ncm3", "169.254.10.1", true,
            new ProxyKon { adapter = Kt.Adapter, adapterDescription = "NCM " + Kt.Adapter, adapterIpAddress = Kt.AdapterIp, adapterPort = 4742, konIpAddress = "10.0.0.5", activated = true, tunnel = true },
            new ProxyKon { adapterDescription = "", adapterIpAddress = "" }));
        ProxyUsbCtList.Add(Kt.Entry(
            new ProxyKon { adapter = Other.Adapter, adapterDescription = "NCM " + Other.Adapter, adapterIpAddress = Other.AdapterIp, adapterPort = 4742 }));
        ProxyUsbCtList.Add(Lab.WithoutProxyList());
    }

    private static AngleSharp.Dom.IElement Button(IRenderedComponent<Proxy> cut, string text) => cut.FindAll("button").Single(b => b.TextContent.Trim() == text);

    [Fact]
    public void SortsAndCopiesTheAdapterRows()
    {
        var cut = Render<Proxy>();
        // Name cells are the rowspan cells, one per terminal, so this lists terminals rather than
        // rows.
        var names = () => cut.FindAll("td[rowspan]:first-child").Select(c => c.TextContent).ToArray();

        Assert.Equal(new[] { "KT-Labor", Kt.Name }, names());
        Assert.Equal(new[] { "green-dot", "red-dot", "red-dot" }, cut.FindAll("tbody tr div[class$=dot]").Select(d => d.ClassName));
        // The second row is KT-Labor's entry without an adapter, and its switch is disabled.
        Assert.True(cut.FindAll("tbody tr")[1].QuerySelector("input")!.HasAttribute("disabled"));
        cut.FindAll("th")[1].Click();
        Assert.Equal(new[] { Kt.Name, "KT-Labor" }, names());
        Assert.EndsWith("▲", cut.FindAll("th")[1].TextContent);
        // Switching to column 0 starts ascending again and removes column 1's arrow.
        cut.FindAll("th")[0].Click();
        Assert.Equal(new[] { "KT-Labor", Kt.Name }, names());
        Assert.EndsWith("▲", cut.FindAll("th")[0].TextContent);
        Assert.DoesNotContain("▲", cut.FindAll("th")[1].TextContent);
        cut.FindAll("th")[0].Click();
        Assert.Equal(new[] { Kt.Name, "KT-Labor" }, names());
        Assert.EndsWith("▼", cut.FindAll("th")[0].TextContent);

        cut.Find("button.copy").Click();

        var nl = Environment.NewLine;
        // The copy follows the current name-descending order, so Kt comes first and KT-Labor's two
        // entries keep their stored order.
        Assert.Equal(
            "Gerätename;KT-IP;KT-Port;Adapter;Adapter-Beschreibung;Adapter-IP;Adapter-Port;Konnektor/BRIRENEX-IP;Tunnel;Aktivierungsstatus" + nl +
            $"{Kt.Name};{Kt.Ip};4742;ncm2;NCM ncm2;{Other.AdapterIp};4742;;Nicht aktiv;Deaktiviert" + nl +
            $"KT-Labor;169.254.10.2;4742;ncm1;NCM ncm1;{Kt.AdapterIp};4742;10.0.0.5;Aktiv;Aktiviert" + nl +
            "KT-Labor;169.254.10.2;4742;;;;0;;Nicht aktiv;Deaktiviert",
            JSInterop.VerifyInvoke("navigator.clipboard.writeText").Arguments[0]);
    }

    [Fact]
    public void ConnectionDialogEditsAndStoresTheAdapterEntries()
    {
        var cut = Render<Proxy>();
        var selects = () => cut.FindAll(".modal-body select");
        // The dialog must offer the adapters in exactly the order GetActiveAdapters returns them,
        // after the kein choice.
        var offered = NetworkAdapter.GetActiveAdapters(null, null);
        Assert.Contains(offered, a => a.Adapter == Kt.Adapter);
        Assert.Contains(offered, a => a.Adapter == Other.Adapter);

        // Row 2 is Kt's single row, which follows KT-Labor's two rows.
        cut.FindAll("tbody tr")[2].Click();
        Assert.Single(cut.FindAll("tr.table-marked"));
        Button(cut, "Verbindung").Click();

        Assert.Equal("Verbindung für " + Kt.Name, cut.Find(".modal-overlay h5").TextContent);
        var options = selects()[0].Children;
        Assert.Equal(new[] { "kein" }.Concat(offered.Select(a => a.Adapter)), options.Select(o => o.GetAttribute("value")));
        Assert.Equal("Kein Adpapter", options[0].TextContent);
        // The select starts on the terminal's stored adapter.
        Assert.Equal(Other.Adapter, selects()[0].GetAttribute("value"));

        Button(cut, "+").Click();
        Assert.Equal(2, selects().Count);
        Button(cut, "-").Click();
        Assert.Single(selects());
        // With one entry left the minus button disappears, so the last entry cannot be removed in
        // the dialog.
        Assert.DoesNotContain(cut.FindAll("button"), b => b.TextContent.Trim() == "-");
        Button(cut, "+").Click();
        Button(cut, "+").Click();
        // Entry 1 now duplicates entry 0's adapter, which the next Übernehmen rejects; a single
        // kein entry does not count as a duplicate.
        selects()[1].Change(Other.Adapter);
        selects()[2].Change("kein");

        Button(cut, "Übernehmen").Click();
        Assert.Equal("Mindestens zwei Adpatereinträge sind gleich. Bitte übernehmen Sie unterschiedliche Adaptereinträge.", cut.Find(".modal-body .text-danger").TextContent);

        selects()[1].Change(Kt.Adapter);
        cut.FindAll(".modal-body input")[0].Input("10.0.0");
        // An incomplete address hides the Übernehmen button, and a full address brings it back.
        Assert.DoesNotContain(cut.FindAll("button"), b => b.TextContent.Trim() == "Übernehmen");
        cut.FindAll(".modal-body input")[0].Input("10.0.0.7");
        Button(cut, "Übernehmen").Click();

        Assert.Empty(cut.FindAll(".modal-overlay"));
        // Five rows: KT-Labor's two plus Kt's three.
        Assert.Equal(5, cut.FindAll("tbody tr").Count);
        // Read back from the stored file. ncm1 port 4742 is taken by KT-Labor, so 4743 follows.
        var stored = ProxyUsbCtList.Fetch().Single(k => k.Ct.deviceName == Kt.Name).Proxy;
        // The kein entry is stored with a null adapter, an empty address and port 0, and the typed
        // connector address belongs to the first entry.
        Assert.Equal(new (string?, string?, string?, int)[]
        {
            (Other.Adapter, Other.AdapterIp, "10.0.0.7", 4742),
            (Kt.Adapter, Kt.AdapterIp, null, 4743),
            (null, "", null, 0),
        }, stored.Select(p => (p.adapter, p.adapterIpAddress, p.konIpAddress, p.adapterPort)));
        // The description is copied from the adapter list, not typed into the dialog.
        Assert.Equal(offered.Single(a => a.Adapter == Kt.Adapter).Description, stored[1].adapterDescription);
    }

    [Fact]
    public void DialogOffersNoAdapterWhenOtherTerminalsTakeEveryAdapter()
    {
        // Another terminal's BRIRENEX tunnels hold the address of every active adapter.
        ProxyUsbCtList.Add(Lab.Entry("KT-Tunnel", "02:00:00:00:00:0D", "169.254.13.2", "ncm7", "169.254.13.1", true,
            NetworkAdapter.GetActiveAdapters(null, null).Select(a => new ProxyKon { adapter = "BRIRENEX-" + a.Adapter, adapterIpAddress = a.IPAddress.ToString() }).ToArray()));
        var cut = Render<Proxy>();

        cut.FindAll("tbody tr")[2].Click();
        Button(cut, "Verbindung").Click();

        var select = cut.Find(".modal-body select");
        // With every address taken, kein is the only option and is the selected one.
        Assert.Equal("kein", select.GetAttribute("value"));
        Assert.Equal(new[] { "kein" }, select.Children.Select(o => o.GetAttribute("value")));
    }

    [Fact]
    public void CtrlClickEditsThePort()
    {
        var cut = Render<Proxy>();
        // Cell 6 of the first row is the adapter port, counted with the rowspan cells that only
        // the first row of a terminal has.
        var port = () => cut.FindAll("tbody tr")[0].Children[6];

        port().Click();
        Assert.Null(port().QuerySelector("input"));
        // A plain click leaves the cell as text; only a Ctrl-click opens the input with the
        // current value.
        port().Click(new MouseEventArgs { CtrlKey = true });
        Assert.Equal("4742", port().QuerySelector("input")!.GetAttribute("value"));
        port().QuerySelector("input")!.Change("5000");
        // Enter commits the edit: the input closes, the cell shows the new value, and the list
        // entry changes at once.
        port().KeyPress(new KeyboardEventArgs { Key = "Enter" });

        Assert.Null(port().QuerySelector("input"));
        Assert.Equal("5000", port().TextContent);
        Assert.Equal(5000, ProxyUsbCtList.Get("KT-Labor")!.Proxy[0].adapterPort);
    }

    [Fact]
    public async Task SwitchesTurnTheAdapterAndTheProxyOnAndOff()
    {
        // The real workers are started so that switch changes travel through them to the managers,
        // and they are stopped again in finally.
        IHostedService[] workers = { new TcpProxyWorker(tcp), new UdpProxyWorker(udp) };
        foreach (var worker in workers)
            await worker.StartAsync(CancellationToken.None);
        try
        {
            var cut = Render<Proxy>();
            var adapterSwitch = () => cut.FindAll("tbody tr")[2].QuerySelector("input")!;
            var proxySwitch = () => cut.Find(".form-switch.mb-3 input");
            var label = () => cut.Find(".form-switch.mb-3 span").TextContent;
            // A reference to the stored entry; the asserts read its activated field after each
            // switch, so the page changes this same object.
            var proxy = ProxyUsbCtList.Get(Kt.Name)!.Proxy[0];

            // The worker subscribes and starts the manager on its own thread, and the page renders
            // that from there too: events are awaited so that none is queued behind such a render.
            cut.WaitForAssertion(() => Assert.Equal("Proxy Prozess gestartet", label()));
            Assert.True(proxySwitch().HasAttribute("checked"));
            await adapterSwitch().ChangeAsync(true);
            Assert.True(proxy.activated);
            Assert.True(adapterSwitch().HasAttribute("checked"));
            // The worker routed the adapter's ports 443 and 4742 to the terminal.
            var route = Assert.Single(tcp.GetRoutes());
            Assert.Equal((Other.AdapterIp, Kt.Ip), (route.LocalIpAddress, route.TargetHost));
            // Both ports are routed, and Order makes the check independent of the order the routes
            // list them in.
            Assert.Equal(new[] { 443, 4742 }, route.LocalPorts.Order());

            await adapterSwitch().ChangeAsync(false);
            Assert.False(proxy.activated);
            Assert.False(adapterSwitch().HasAttribute("checked"));
            Assert.Empty(tcp.GetRoutes());

            await adapterSwitch().ChangeAsync(true);
            // Stopping the proxy also deactivates the adapter entry switched on just before and
            // clears every route.
            await proxySwitch().ChangeAsync(false);
            Assert.False(tcp.IsRunning);
            Assert.Equal("Proxy Prozess gestoppt", label());
            Assert.False(proxy.activated);
            Assert.Empty(tcp.GetRoutes());
            await proxySwitch().ChangeAsync(true);
            Assert.True(tcp.IsRunning);
            Assert.Equal("Proxy Prozess gestartet", label());
        }
        finally
        {
            foreach (var worker in workers)
                await worker.StopAsync(CancellationToken.None);
        }
    }
}
