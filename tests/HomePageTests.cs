/*
 * Renders the home page with bUnit on three stored terminals and checks what a user sees and can
 * trigger. This covers the header count, sorting by column with a single arrow, marking one row,
 * and copying the table as semicolon text. It also covers the NCM switch, the reset dialog, the
 * details dialog that fetches a status over HTTP, unsubscribing on dispose, and the not-found
 * route. Each test gets a fresh context with its own control and managers, while the terminal list
 * is reached through static calls and is reset in the constructor.
 */
using System.Net;
using Bunit;
using BRIRENEX.UsbProxy.Components;
using BRIRENEX.UsbProxy.Components.Pages;
using BRIRENEX.UsbProxy.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using UsbProxy;
using Xunit;

/// <summary>
/// The start page "/" as the program joins it: the stored terminal list, the worker control and
/// the two proxy managers as singletons. Runs inside the lab (the details dialog asks the
/// terminal stand-in at 169.254.1.2).
/// </summary>
public class HomePageTests : BunitContext
{
    /// <summary>
    /// These are the very instances the page receives, so tests can read control.State and
    /// tcp.IsRunning after a click.
    /// </summary>
    private readonly NcmIpMonitorWorkerlControl control = new();
    private readonly TcpProxyManager tcp = new();
    private readonly UdpProxyManager udp = new();

    public HomePageTests()
    {
        Services.AddSingleton(control);
        Services.AddSingleton(tcp);
        Services.AddSingleton(udp);
        // The clipboard call is answered as a void JS call, and the copy test reads its argument
        // back.
        JSInterop.SetupVoid("navigator.clipboard.writeText", _ => true);
        // Added out of every sort order: names, MACs and the numeric IP order all differ, and the
        // numeric IP order is not the text order.
        ProxyUsbCtList.Remove();
        // The last argument becomes the status dot: true gives green-dot and false gives red-dot,
        // as the first test checks.
        ProxyUsbCtList.Add(Lab.Entry("KT-Labor", "02:00:00:00:00:0B", "169.254.10.2", "ncm3", "169.254.10.1", true));
        ProxyUsbCtList.Add(Lab.Entry("KT-Empfang", "02:00:00:00:00:0F", "169.254.2.1", "ncm4", "169.254.9.1", false));
        ProxyUsbCtList.Add(Lab.Terminals[0].Entry());
    }

    /// <summary>
    /// The first cell's text of each body row, which is the device names in display order.
    /// </summary>
    private static string[] Names(IRenderedComponent<Home> cut) => cut.FindAll("tbody tr").Select(r => r.Children[0].TextContent).ToArray();

    /// <summary>
    /// Single throws when no button or more than one button has exactly this text, so a vanished or
    /// duplicated button fails the test.
    /// </summary>
    private static AngleSharp.Dom.IElement Button(IRenderedComponent<Home> cut, string text) => cut.FindAll("button").Single(b => b.TextContent.Trim() == text);

    [Fact]
    public void ListsTerminalsAndSortsEachColumnWithArrow()
    {
        var cut = Render<Home>();

        Assert.Equal("Aktuell 3 gefundene Kartenterminals", cut.Find("h5").TextContent);
        // Rows keep insertion order until a header is clicked.
        Assert.Equal(new[] { "KT-Labor", "KT-Empfang", "ST-1506-LAB1" }, Names(cut));
        // The first eight cells are joined without separators: name, MAC, terminal IP, port,
        // adapter, description, adapter IP and adapter port.
        Assert.Equal("KT-Labor02:00:00:00:00:0B169.254.10.24742ncm3NCM ncm3169.254.10.14742", string.Concat(cut.Find("tbody tr").Children.Take(8).Select(c => c.TextContent)));
        Assert.Equal(new[] { "green-dot", "red-dot", "green-dot" }, cut.FindAll("tbody tr td:last-child div").Select(d => d.ClassName));

        // Header index, then the order after the first click (ascending, ▲) and the second (▼).
        foreach (var (column, ascending) in new[]
        {
            (0, new[] { "KT-Empfang", "KT-Labor", "ST-1506-LAB1" }),
            (1, new[] { "ST-1506-LAB1", "KT-Labor", "KT-Empfang" }),
            (2, new[] { "ST-1506-LAB1", "KT-Empfang", "KT-Labor" }),
        })
        {
            foreach (var (arrow, order) in new[] { ("▲", ascending), ("▼", ascending.Reverse().ToArray()) })
            {
                cut.FindAll("th")[column].Click();
                Assert.Equal(order, Names(cut));
                var headers = cut.FindAll("th").Select(h => h.TextContent).ToArray();
                Assert.EndsWith(arrow, headers[column].Trim());
                // Only the sorted column carries an arrow, so the previous column's arrow must be
                // gone.
                Assert.Single(headers, h => h.Contains('▲') || h.Contains('▼'));
            }
        }
    }

    [Fact]
    public void MarksAndUnmarksOneRow()
    {
        var cut = Render<Home>();

        Assert.DoesNotContain(cut.FindAll("button"), b => b.TextContent.Contains("Kartenterminal Details"));
        cut.FindAll("tbody tr")[0].Click();
        // Clicking row 0 and then row 2 leaves only row 2 marked, so marking selects a single row.
        cut.FindAll("tbody tr")[2].Click();
        Assert.Equal(new[] { "", "", "table-marked" }, cut.FindAll("tbody tr").Select(r => r.ClassName ?? ""));
        Assert.Single(cut.FindAll("button"), b => b.TextContent.Contains("Kartenterminal Details"));
        // A second click on the marked row unmarks it and hides the details button again.
        cut.FindAll("tbody tr")[2].Click();
        Assert.Empty(cut.FindAll("tr.table-marked"));
        Assert.DoesNotContain(cut.FindAll("button"), b => b.TextContent.Contains("Kartenterminal Details"));
    }

    [Fact]
    public void CopiesTheTableAsSemicolonText()
    {
        var cut = Render<Home>();

        cut.Find("button.copy").Click();

        var nl = Environment.NewLine;
        // Rows are copied in display order under a header line and joined with
        // Environment.NewLine, with the status written as text instead of a dot.
        Assert.Equal(
            "Gerätename;MAC-Adresse;KT-IP;KT-Port;USB-Adapter;Adapter-Beschreibung;Adapter-IP;Adapter-Port;Verbindungsstatus" + nl +
            "KT-Labor;02:00:00:00:00:0B;169.254.10.2;4742;ncm3;NCM ncm3;169.254.10.1;4742;Verbunden" + nl +
            "KT-Empfang;02:00:00:00:00:0F;169.254.2.1;4742;ncm4;NCM ncm4;169.254.9.1;4742;Nicht verbunden" + nl +
            "ST-1506-LAB1;02:00:00:00:00:01;169.254.1.2;4742;ncm1;NCM ncm1;169.254.1.1;4742;Verbunden",
            JSInterop.VerifyInvoke("navigator.clipboard.writeText").Arguments[0]);
    }

    [Fact]
    public void NcmSwitchStopsAndStartsTheWorker()
    {
        var cut = Render<Home>();
        // Read lazily, so each call sees the current render.
        var label = () => cut.Find(".form-switch span").TextContent;

        Assert.True(cut.Find("input.switchService").HasAttribute("checked"));
        Assert.Equal("NCM Prozess gestartet", label());
        // Change(false) sets the control straight to Stopped, and both the label and the checked
        // attribute follow that state.
        cut.Find("input.switchService").Change(false);
        Assert.Equal(NcmIpMonitorWorkerlControl.WorkerState.Stopped, control.State);
        Assert.False(cut.Find("input.switchService").HasAttribute("checked"));
        Assert.Equal("NCM Prozess gestoppt", label());
        cut.Find("input.switchService").Change(true);
        Assert.Equal(NcmIpMonitorWorkerlControl.WorkerState.Running, control.State);
        Assert.Equal("NCM Prozess gestartet", label());
    }

    [Fact]
    public void ResetDialogNeinKeepsJaEmptiesTheList()
    {
        var cut = Render<Home>();

        Button(cut, "Reset").Click();
        Assert.Equal("Zurücksetzen der Routing-Konfigurationen", cut.Find(".modal-overlay h5").TextContent);
        // The close button and Nein both close the dialog and leave the list as it was.
        cut.Find(".modal-overlay .btn-close").Click();
        Assert.Empty(cut.FindAll(".modal-overlay"));
        Button(cut, "Reset").Click();
        Button(cut, "Nein").Click();
        Assert.Empty(cut.FindAll(".modal-overlay"));
        Assert.Equal(3, ProxyUsbCtList.Get().Count);

        // The TCP manager is started first, so the test can see Ja stop it.
        tcp.Start();
        Button(cut, "Reset").Click();
        // Ja empties the list, stops the TCP manager and stops the worker control.
        Button(cut, "Ja").Click();
        Assert.Empty(cut.FindAll(".modal-overlay"));
        Assert.Empty(ProxyUsbCtList.Get());
        Assert.False(tcp.IsRunning);
        Assert.Equal(NcmIpMonitorWorkerlControl.WorkerState.Stopped, control.State);
        // The page starts the worker again one second after the reset.
        cut.WaitForAssertion(() => Assert.Equal(NcmIpMonitorWorkerlControl.WorkerState.Running, control.State), TimeSpan.FromSeconds(5));
        Assert.Equal("Aktuell 0 gefundene Kartenterminals", cut.Find("h5").TextContent);
        Assert.Empty(cut.FindAll("tbody tr"));
    }

    [Fact]
    public async Task DetailsDialogShowsAndStoresTheTerminalStatus()
    {
        // A fourth terminal whose status, served on this namespace's loopback, has no card dates.
        ProxyUsbCtList.Add(Lab.Entry("KT-Ohne-Karte", "02:00:00:00:00:0C", "127.0.0.1", "ncm5", "169.254.11.1", true));
        using var server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:80/");
        server.Start();
        // Serves exactly one request: a status JSON with empty expiry fields, after which the
        // response is closed.
        _ = server.GetContextAsync().ContinueWith(async t =>
        {
            await t.Result.Response.OutputStream.WriteAsync("{\"deviceName\":\"KT-Ohne-Karte\",\"smcktExpirationDateAUT\":\"\",\"smcktExpirationDateAUT2\":\"\"}"u8.ToArray());
            t.Result.Response.Close();
        });
        var cut = Render<Home>();

        // No dialog for an address without HTTP (the service's own side of ncm2). The clicks are
        // awaited until the status is fetched.
        cut.FindAll("tbody tr")[1].Click();
        await Button(cut, "Kartenterminal Details").ClickAsync(new());
        // The first details click fetched nothing usable, so no overlay opened.
        Assert.Empty(cut.FindAll(".modal-overlay"));

        cut.FindAll("tbody tr")[2].Click();
        await Button(cut, "Kartenterminal Details").ClickAsync(new());

        Assert.Equal("Details für ST-1506-LAB1", cut.Find(".modal-overlay h5").TextContent);
        // The stand-in's own values; its cards expire in five years ("yyyyMMdd", shown "dd.MM.yyyy").
        // Its SICCT rows show live connection state, which other tests change.
        var expires = DateTime.Today.AddYears(5).ToString("dd.MM.yyyy");
        var shown = cut.FindAll(".modal-body tr").ToDictionary(r => r.Children[0].TextContent, r => r.Children[1].TextContent);
        // That is twelve fixed rows plus four whose key starts with SICCT or Konnektor, and those
        // four are left out of the exact comparison.
        Assert.Equal(16, shown.Count);
        Assert.Equal(new Dictionary<string, string>
        {
            ["Gerätename"] = "ST-1506-LAB1", ["Seriennummer"] = "020000000001", ["Firmware-Version"] = "1.20",
            ["Hardware-Version"] = "1", ["IP-Adresse"] = "169.254.1.2", ["MAC-Adresse"] = "02:00:00:00:00:01",
            ["Aktive Schnittstelle"] = "eth0", ["IPSec Status"] = "inactive", ["WireGuardStatus"] = "inactive",
            ["gSMC-KT Personalisierung"] = "personalized", ["gSMC-KT Ablaufdatum RSA"] = expires, ["gSMC-KT Ablaufdatum ECC"] = expires,
        }, shown.Where(r => !r.Key.StartsWith("SICCT") && !r.Key.StartsWith("Konnektor")).ToDictionary());
        // The fetched status replaces the stored one, with the port from the table row.
        var stored = ProxyUsbCtList.Fetch().Single(k => k.Ct.deviceName == "ST-1506-LAB1").Ct;
        // Fetch re-reads the file, so this shows the fetched status was written to storage and not
        // only kept in memory.
        Assert.Equal(("020000000001", "1.20", DateTime.Today.AddYears(5).ToString("yyyyMMdd"), 4742), (stored.deviceSerialNumber, stored.fwVersion, stored.smcktExpirationDateAUT, stored.port));
        Button(cut, "Schließen").Click();
        Assert.Empty(cut.FindAll(".modal-overlay"));

        // The next terminal's dialog shows none of the dates it lacks.
        cut.FindAll("tbody tr")[3].Click();
        await Button(cut, "Kartenterminal Details").ClickAsync(new());
        shown = cut.FindAll(".modal-body tr").ToDictionary(r => r.Children[0].TextContent, r => r.Children[1].TextContent);
        // Empty date strings are shown empty instead of as a parsed date.
        Assert.Equal(("KT-Ohne-Karte", "", ""), (shown["Gerätename"], shown["gSMC-KT Ablaufdatum RSA"], shown["gSMC-KT Ablaufdatum ECC"]));
    }

    [Fact]
    public async Task LeftPagesNoLongerListenToChanges()
    {
        // Two pages are rendered into the same context and then disposed together.
        var home = Render<Home>().Instance;
        var proxy = Render<Proxy>().Instance;

        await DisposeComponentsAsync();

        // NcmState is passed with a null instance and may have other subscribers, so only these
        // two pages must be gone; the three service instances must have none left.
        Assert.DoesNotContain(Lab.Subscribers(typeof(NcmState), null), s => s == home || s == proxy);
        Assert.Empty(Lab.Subscribers(typeof(NcmIpMonitorWorkerlControl), control));
        Assert.Empty(Lab.Subscribers(typeof(TcpProxyManager), tcp));
        Assert.Empty(Lab.Subscribers(typeof(UdpProxyManager), udp));
    }

    [Fact]
    public void UnknownAddressShowsTheNotFoundPage()
    {
        // The navigation happens before Routes renders, so the router resolves the unknown address
        // on its first render.
        Services.GetRequiredService<NavigationManager>().NavigateTo("/gibt-es-nicht");
        var cut = Render<Routes>();

        Assert.Equal("Nicht gefunden", cut.Find("main h1").TextContent);
        // The layout's navigation links are present as well, so the not-found page comes wrapped
        // in the main layout.
        Assert.Equal(new[] { "", "Proxy" }, cut.FindAll("nav a").Select(a => a.GetAttribute("href")));
    }
}
