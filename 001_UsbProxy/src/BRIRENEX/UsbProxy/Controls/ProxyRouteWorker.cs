using BRIRENEX.UsbProxy.Services;
using UsbProxy;

namespace BRIRENEX.UsbProxy.Controls;

/// <summary>
/// Runs a proxy manager and turns the terminal events into its routes: an added adapter is
/// routed, a removed one (a null address stands for all adapters of the terminal) loses its
/// route, and a connected terminal gets the routes of its activated adapters.
/// </summary>
public abstract class ProxyRouteWorker : IHostedService
{
    protected abstract string Category { get; }

    protected abstract void StartManager();

    protected abstract void StopManager();

    protected abstract void AddRoute(ProxyUsbCt kt, ProxyKon proxy);

    protected abstract void RemoveRoute(ProxyUsbCt kt, ProxyKon proxy);

    /// <summary>
    /// Called before a route is added (true) or removed (false).
    /// </summary>
    protected virtual void SetActivated(string deviceName, string adapter, bool activated)
    {
    }

    /// <summary>
    /// Wired before the host counts as started, so no terminal event after the start is missed.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        NcmState.OnAdd += OnAdd;
        NcmState.OnRemove += OnRemove;
        NcmState.OnConnected += OnConnected;
        StartManager();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        NcmState.OnAdd -= OnAdd;
        NcmState.OnRemove -= OnRemove;
        NcmState.OnConnected -= OnConnected;
        StopManager();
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
            SetActivated(deviceName, proxy.adapter, true);
            AddRoute(kt, proxy);
        }
        catch (Exception ex)
        {
            Log.Error(Category, $"Route for {deviceName} on {adapterIp} not added: {ex.Message}");
        }
    }

    private void OnRemove(string deviceName, string adapterIp)
    {
        try
        {
            var kt = ProxyUsbCtList.Get(deviceName);
            if (kt?.Proxy == null)
                return;
            foreach (var proxy in kt.Proxy.Where(p => p.adapter != null && (adapterIp == null || p.adapterIpAddress == adapterIp)).ToList())
            {
                SetActivated(deviceName, proxy.adapter!, false);
                if (!string.IsNullOrEmpty(proxy.adapterIpAddress))
                    RemoveRoute(kt, proxy);
            }
        }
        catch (Exception ex)
        {
            Log.Error(Category, $"Route for {deviceName} on {adapterIp ?? "all adapters"} not removed: {ex.Message}");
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
            Log.Error(Category, $"Routes for {deviceName} not added: {ex.Message}");
        }
    }
}
