using UsbProxy;

namespace BRIRENEX.UsbProxy.Controls;

/// <summary>
/// UDP routes: requests on the adapter's address and port go out through the terminal's NCM
/// adapter to the terminal, and its answers come back.
/// </summary>
public class UdpProxyWorker : ProxyRouteWorker
{
    private readonly UdpProxyManager _manager;

    public UdpProxyWorker(UdpProxyManager manager)
    {
        _manager = manager;
    }

    protected override string Category => "UDP Proxy";

    protected override void StartManager() => _manager.Start();

    protected override void StopManager() => _manager.Stop();

    protected override void AddRoute(ProxyUsbCt kt, ProxyKon proxy)
    {
        _manager.AddRoute(proxy.adapterIpAddress!, proxy.adapterPort, kt.Ncm.adapterIpAddress!, kt.Ct.ipAddress!, kt.Ct.port, proxy.konIpAddress);
    }

    protected override void RemoveRoute(ProxyUsbCt kt, ProxyKon proxy)
    {
        _manager.RemoveRoute(proxy.adapterIpAddress!, proxy.adapterPort);
    }
}
