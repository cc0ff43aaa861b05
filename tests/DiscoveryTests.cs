using BRIRENEX.UsbProxy.Controls;
using NcmRest.Controller;
using Xunit;

/// <summary>
/// Discovery of the lab's two card terminals on the NCM adapters ncm1 and ncm2, as the program
/// joins the monitor, its control and the control worker.
/// </summary>
public class DiscoveryTests
{
    static readonly string LabScript = Path.Combine(Lab.Root, "stubs", "lab.sh");

    [Fact]
    public async Task MonitorFindsTerminalsFollowsThemAndTheSwitchDisconnectsAll()
    {
        var control = new NcmIpMonitorWorkerlControl();
        var monitor = new NcmIpMonitorWorker(control);
        var controlWorker = new WorkerControlWorker(control);
        ProxyUsbCtList.Remove();
        await controlWorker.StartAsync(default);
        await monitor.StartAsync(default);
        try
        {
            await Lab.Until(() => Lab.Terminals.All(t => ProxyUsbCtList.Get(t.Name)?.Ncm.connected == true));
            foreach (var t in Lab.Terminals)
            {
                var kt = ProxyUsbCtList.Get(t.Name)!;
                Assert.Equal((t.Mac, t.Ip, 4742), (kt.Ct.macAddress, kt.Ct.ipAddress, kt.Ct.port));
                Assert.Equal((t.Adapter, t.AdapterIp, 4742), (kt.Ncm.adapter, kt.Ncm.adapterIpAddress, kt.Ncm.adapterPort));
            }
            Assert.Equal(2, ProxyUsbCtList.Get().Count);

            var kt1 = ProxyUsbCtList.Get(Lab.Terminals[0].Name)!;
            Assert.Equal(0, Lab.Run(LabScript, ["stop", "1"]).ExitCode);
            await Lab.Until(() => !kt1.Ncm.connected);
            Assert.True(ProxyUsbCtList.Get(Lab.Terminals[1].Name)!.Ncm.connected);
            Assert.Equal(0, Lab.Run(LabScript, ["start", "1"]).ExitCode);
            await Lab.Until(() => kt1.Ncm.connected);
            Assert.Equal(2, ProxyUsbCtList.Get().Count);

            control.StopWorker();
            Assert.All(ProxyUsbCtList.Get(), kt => Assert.False(kt.Ncm.connected));
            // A stopped monitor does not scan, so the answering terminals stay disconnected.
            await Task.Delay(4500);
            Assert.All(ProxyUsbCtList.Get(), kt => Assert.False(kt.Ncm.connected));
        }
        finally
        {
            Lab.Run(LabScript, ["start", "1"]);
            await monitor.StopAsync(default);
            await controlWorker.StopAsync(default);
        }
    }

    [Fact]
    public async Task DeviceStatusFromAnAddressWithoutHttpCarriesTheError()
    {
        // The service side of the first veth pair: reachable, but nothing listens on port 80.
        var status = await GetDeviceStatus.exec(Lab.Terminals[0].AdapterIp, 2000);

        Assert.False(string.IsNullOrEmpty(status.error));
        Assert.Null(status.deviceName);
    }
}
