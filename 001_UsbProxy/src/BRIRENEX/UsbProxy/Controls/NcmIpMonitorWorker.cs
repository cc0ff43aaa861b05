/*
 * Runs as a hosted background polling loop. While the control reports Running, it broadcasts one
 * discovery request on every active NCM adapter in parallel and then folds the answers into
 * ProxyUsbCtList. A terminal seen for the first time is added with a default proxy, and a known
 * but disconnected terminal is reconnected. A connected terminal that did not answer in this scan
 * is disconnected. Every change is logged and reported to NcmState. The scan token links the
 * host's stop token with the control's worker token, so either one abandons a scan before the list
 * is touched.
 */
using System.Net;
using System.Net.Sockets;
using BRIRENEX.UsbProxy.Services;
using CtApi;
using UsbProxy;

namespace BRIRENEX.UsbProxy.Controls;

/// <summary>
/// Finds card terminals on the NCM adapters by UDP service discovery and keeps their entries in
/// ProxyUsbCtList connected or disconnected. It scans only while the worker control is Running.
/// </summary>
public class NcmIpMonitorWorker : BackgroundService
{
    /// <summary>
    /// The broadcast goes to this port on each adapter's broadcast address; answers arrive at
    /// whatever port the sending socket was bound to.
    /// </summary>
    private const int DiscoveryPort = 4742;
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Each adapter waits this long for answers after its send. All adapters wait in parallel, so
    /// one cycle takes about one second of scanning plus the three-second pause.
    /// </summary>
    private static readonly TimeSpan AnswerWindow = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The poll rate while the worker is not Running, so a restart is picked up within half a
    /// second.
    /// </summary>
    private static readonly TimeSpan IdleInterval = TimeSpan.FromMilliseconds(500);

    private readonly NcmIpMonitorWorkerlControl _control;

    public NcmIpMonitorWorker(NcmIpMonitorWorkerlControl control)
    {
        _control = control;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (_control.State == NcmIpMonitorWorkerlControl.WorkerState.Running)
            {
                try
                {
                    // The control hands out a new token after every restart, so it is read anew on
                    // each pass.
                    using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _control.WorkerToken);
                    await ScanAsync(scanCts.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Log.Error("NCM Monitor", $"Scan failed: {ex.Message}");
                }
            }
            try
            {
                // The pause is chosen from the state as it is now, after the scan, so a worker
                // stopped mid-scan drops straight to the short idle poll. On host stop the delay
                // throws, and the while condition then ends the loop.
                await Task.Delay(_control.State == NcmIpMonitorWorkerlControl.WorkerState.Running ? ScanInterval : IdleInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private static async Task ScanAsync(CancellationToken ct)
    {
        // Materialised so that adapter indexes line up with the answers array, which Task.WhenAll
        // returns in the same order as its input.
        var adapters = NcmIpScanner.GetActiveNcmAdapterIps().ToList();
        var answers = await Task.WhenAll(adapters.Select(a => DiscoverAsync(a, ct)));
        // A cancelled scan changes nothing, so a stopped worker leaves the states to the control.
        ct.ThrowIfCancellationRequested();

        // Names of every terminal that answered on any adapter in this scan; a connected entry
        // missing from this set is disconnected further down.
        var answered = new HashSet<string>();
        for (int i = 0; i < adapters.Count; i++)
        {
            var adapter = adapters[i];
            foreach (var answer in answers[i])
            {
                // DiscoverAsync keeps only answers whose terminal name is nonempty, which is what
                // backs the null-forgiving read here.
                string name = answer.sicctTerminalname!;
                answered.Add(name);
                // If two adapters both return the same name, the first one adds the entry, and the
                // second finds it known and already connected, so nothing more happens.
                var known = ProxyUsbCtList.Get(name);
                if (known == null)
                {
                    // The terminal's fields and port come from the answer, and the adapter fields
                    // come from the adapter it answered on. The entry starts connected, with one
                    // proxy taken from GetNextDefaultProxy.
                    ProxyUsbCtList.Add(new ProxyUsbCt
                    {
                        Ct = new CTAPIDeviceStatus
                        {
                            deviceName = name,
                            macAddress = answer.macAddress,
                            ipAddress = answer.ipAddress,
                            port = answer.localPort
                        },
                        Ncm = new NcmProperty
                        {
                            adapter = adapter.Name,
                            adapterDescription = adapter.Description,
                            adapterIpAddress = adapter.Ip.ToString(),
                            adapterPort = answer.localPort,
                            connected = true
                        },
                        Proxy = new List<ProxyKon> { ProxyUsbCtList.GetNextDefaultProxy() }
                    });
                    Log.Info("NCM Monitor", $"Card terminal {name} ({answer.ipAddress}) found on {adapter.Name}");
                    NcmState.OnKtFound(name);
                }
                else if (!known.Ncm.connected)
                {
                    ProxyUsbCtList.ConnectNcm(name);
                    Log.Info("NCM Monitor", $"Card terminal {name} connected on {adapter.Name}");
                    NcmState.OnKtConnected(name);
                }
            }
        }

        // ToList finishes the filter before any entry is disconnected, so the loop walks a
        // snapshot rather than the live query.
        foreach (var kt in ProxyUsbCtList.Get().Where(k => k.Ncm.connected && !answered.Contains(k.Ct.deviceName!)).ToList())
        {
            ProxyUsbCtList.DisconnectNcm(kt.Ct.deviceName!);
            Log.Info("NCM Monitor", $"Card terminal {kt.Ct.deviceName} disconnected");
            // The TryParse results are ignored; an unparsable address leaves the out value null,
            // and the disconnect is still reported.
            IPAddress.TryParse(kt.Ct.ipAddress, out var ktIp);
            IPAddress.TryParse(kt.Ncm.adapterIpAddress, out var hostIp);
            NcmState.OnKtDisconnected((kt.Ncm.adapter, ktIp, hostIp, kt.Ct.macAddress));
        }
    }

    /// <summary>
    /// Broadcasts one 0xA0 request on the adapter and collects the 0xA1 answers that arrive
    /// within the answer window.
    /// </summary>
    private static async Task<List<CardterminalServiceResponse>> DiscoverAsync((string Name, IPAddress Ip, IPAddress BroadcastAddress, string Description) adapter, CancellationToken ct)
    {
        // Stays empty when the socket fails or nothing answers, and the scan treats that as no
        // terminal on this adapter.
        var answers = new List<CardterminalServiceResponse>();
        try
        {
            // Binding to the adapter's own address makes the broadcast leave through that adapter,
            // and port 0 lets the system pick a free port.
            using var udp = new UdpClient(new IPEndPoint(adapter.Ip, 0));
            udp.EnableBroadcast = true;
            // The port the system picked is packed into the request together with the adapter
            // address.
            var ownPort = (ushort)((IPEndPoint)udp.Client.LocalEndPoint!).Port;
            byte[] request = ServicePackager.PackageService(adapter.Ip, ownPort);
            await udp.SendAsync(request, new IPEndPoint(adapter.BroadcastAddress, DiscoveryPort), ct);

            // The window is linked to the scan token, so the one-second timeout ends receiving
            // while an outer cancel still reaches the receive call.
            using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
            window.CancelAfter(AnswerWindow);
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udp.ReceiveAsync(window.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    break;
                }
                try
                {
                    var answer = ServicePackager.AnalyzeServicePackage(result.Buffer);
                    // Packets that parse but whose first byte is not 0xA1, or that carry no
                    // terminal name, are dropped without a log entry.
                    if (result.Buffer[0] == 0xA1 && !string.IsNullOrEmpty(answer.sicctTerminalname))
                    {
                        answers.Add(answer);
                    }
                }
                catch (ArgumentException ex)
                {
                    Log.Warning("NCM Monitor", $"Ignored packet from {result.RemoteEndPoint}: {ex.Message}");
                }
            }
        }
        catch (SocketException ex)
        {
            Log.Warning("NCM Monitor", $"Discovery on {adapter.Name} ({adapter.Ip}) failed: {ex.Message}");
        }
        return answers;
    }
}
