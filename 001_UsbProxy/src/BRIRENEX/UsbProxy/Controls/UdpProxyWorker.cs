using BRIRENEX.UsbProxy.Services;
using UsbProxy;

namespace BRIRENEX.UsbProxy.Controls;

/// <summary>
/// Runs the UDP proxy and follows the same terminal events as the TCP worker: requests on the
/// adapter's address and port go out through the terminal's NCM adapter to the terminal.
/// </summary>
public class UdpProxyWorker : IHostedService
{
    private readonly UdpProxyManager _manager;

    public UdpProxyWorker(UdpProxyManager manager)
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
            AddRoute(kt, proxy);
        }
        catch (Exception ex)
        {
            Log.Error("UDP Proxy", $"Route for {deviceName} on {adapterIp} not added: {ex.Message}");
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
            foreach (var proxy in kt.Proxy.Where(p => p.adapter != null && !string.IsNullOrEmpty(p.adapterIpAddress) && (adapterIp == null || p.adapterIpAddress == adapterIp)).ToList())
                _manager.RemoveRoute(proxy.adapterIpAddress!, proxy.adapterPort);
        }
        catch (Exception ex)
        {
            Log.Error("UDP Proxy", $"Route for {deviceName} on {adapterIp ?? "all adapters"} not removed: {ex.Message}");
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
            Log.Error("UDP Proxy", $"Routes for {deviceName} not added: {ex.Message}");
        }
    }

    private void AddRoute(ProxyUsbCt kt, ProxyKon proxy)
    {
        _manager.AddRoute(proxy.adapterIpAddress!, proxy.adapterPort, kt.Ncm.adapterIpAddress!, kt.Ct.ipAddress!, kt.Ct.port, proxy.konIpAddress);
    }
}
