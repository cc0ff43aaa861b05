using UsbProxy;

namespace BRIRENEX.UsbProxy.Controls;

/// <summary>
/// TCP routes from the adapter's address on port 443 and on its adapter port to the terminal. It
/// also keeps the adapter's activated flag in the list.
/// </summary>
public class TcpProxyWorker : ProxyRouteWorker
{
    private readonly TcpProxyManager _manager;

    public TcpProxyWorker(TcpProxyManager manager)
    {
        _manager = manager;
    }

    protected override string Category => "TCP Proxy";

    protected override void StartManager() => _manager.Start();

    protected override void StopManager() => _manager.Stop();

    protected override void SetActivated(string deviceName, string adapter, bool activated)
    {
        if (activated)
            ProxyUsbCtList.ActivateKon(deviceName, adapter);
        else
            ProxyUsbCtList.DeactivateKon(deviceName, adapter);
    }

    protected override void AddRoute(ProxyUsbCt kt, ProxyKon proxy)
    {
        _manager.AddRoute(proxy.adapterIpAddress!, kt.Ct.ipAddress!, new[] { 443, proxy.adapterPort }, proxy.konIpAddress);
    }

    protected override void RemoveRoute(ProxyUsbCt kt, ProxyKon proxy)
    {
        _manager.RemoveRoute(proxy.adapterIpAddress!, kt.Ct.ipAddress!);
    }
}
