using System.Net;
using BRIRENEX.UsbProxy.Services;
using UsbProxy;

namespace BRIRENEX.UsbProxy.Controls;

/// <summary>
/// Compares the active adapters every few seconds with the last pass: a new adapter or a new
/// address is written into the proxy entries and reported, a vanished adapter is reported.
/// </summary>
public class AdapterMonitorWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var last = new Dictionary<string, IPAddress>();
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var current = NetworkAdapter.GetActiveAdapters(null, null);
                foreach (var adapter in current)
                {
                    if (!last.TryGetValue(adapter.Adapter, out var ip) || !ip.Equals(adapter.IPAddress))
                    {
                        ProxyUsbCtList.ChangeAdapter(adapter.Adapter, adapter.IPAddress.ToString());
                        NcmState.OnNetworkAdapterAdd((adapter.Adapter, adapter.Description, adapter.IPAddress));
                    }
                }
                foreach (var gone in last.Keys.Except(current.Select(a => a.Adapter)).ToList())
                {
                    NcmState.OnNetworkAdapterRemove(gone);
                }
                last = current.ToDictionary(a => a.Adapter, a => a.IPAddress);
            }
            catch (Exception ex)
            {
                Log.Error("Adapter Monitor", ex.Message);
            }
            try
            {
                await Task.Delay(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
