using BRIRENEX.UsbProxy.Services;
using UsbProxy;

namespace BRIRENEX.UsbProxy.Controls;

/// <summary>
/// Runs the TCP proxy and turns the terminal events into its routes: an added adapter is
/// activated and routed on port 443 and its adapter port, a removed one is deactivated and its
/// route dropped, and a connected terminal gets the routes of its activated adapters.
/// </summary>
public class TcpProxyWorker : IHostedService
{
    private readonly TcpProxyManager _manager;

    public TcpProxyWorker(TcpProxyManager manager)
    {
        _manager = manager;
    }

    /// <summary>
    /// Wired before the host counts as started, so no terminal event after the start is missed.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        NcmState.OnAdd += OnAdd;
        NcmState.OnRemove += OnRemove;
        NcmState.OnConnected += OnConnected;
        _manager.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        NcmState.OnAdd -= OnAdd;
        NcmState.OnRemove -= OnRemove;
        NcmState.OnConnected -= OnConnected;
        _manager.Stop();
        return Task.CompletedTask;
    }

    private void OnAdd(string deviceName, string adapterIp)
    {
        try
        {
            var kt = ProxyUsbCtList.Get(deviceName);
            var proxy = kt?.Proxy?.FirstOrDefault(p => p.adapterIpAddress == adapterIp);
            if (kt == null || proxy?.adapter == null)
                return;
            ProxyUsbCtList.ActivateKon(deviceName, proxy.adapter);
            AddRoute(kt, proxy);
        }
        catch (Exception ex)
        {
            Log.Error("TCP Proxy", $"Route for {deviceName} on {adapterIp} not added: {ex.Message}");
        }
    }

    private void OnRemove(string deviceName, string adapterIp)
    {
        try
        {
            var kt = ProxyUsbCtList.Get(deviceName);
            if (kt?.Proxy == null)
                return;
            // A null adapter address stands for all adapters of the terminal.
            foreach (var proxy in kt.Proxy.Where(p => p.adapter != null && (adapterIp == null || p.adapterIpAddress == adapterIp)).ToList())
            {
                ProxyUsbCtList.DeactivateKon(deviceName, proxy.adapter!);
                if (!string.IsNullOrEmpty(proxy.adapterIpAddress))
                    _manager.RemoveRoute(proxy.adapterIpAddress, kt.Ct.ipAddress!);
            }
        }
        catch (Exception ex)
        {
            Log.Error("TCP Proxy", $"Route for {deviceName} on {adapterIp ?? "all adapters"} not removed: {ex.Message}");
        }
    }

    private void OnConnected(string deviceName)
    {
        try
        {
            var kt = ProxyUsbCtList.Get(deviceName);
            if (kt?.Proxy == null)
                return;
            foreach (var proxy in kt.Proxy.Where(p => p.activated && p.adapter != null && !string.IsNullOrEmpty(p.adapterIpAddress)).ToList())
                AddRoute(kt, proxy);
        }
        catch (Exception ex)
        {
            Log.Error("TCP Proxy", $"Routes for {deviceName} not added: {ex.Message}");
        }
    }

    private void AddRoute(ProxyUsbCt kt, ProxyKon proxy)
    {
        _manager.AddRoute(proxy.adapterIpAddress!, kt.Ct.ipAddress!, new[] { 443, proxy.adapterPort }, proxy.konIpAddress);
    }
}
