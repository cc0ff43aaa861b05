/*
 * Subscribes to the control's OnChange event for the host's lifetime. Whenever the state turns
 * Stopped, it marks every list entry NCM-disconnected and sends NcmState a disconnect without
 * arguments. It does no work between changes.
 */
using BRIRENEX.UsbProxy.Services;

namespace BRIRENEX.UsbProxy.Controls;

/// <summary>
/// Marks every terminal disconnected when the NCM monitor is switched off.
/// </summary>
public class WorkerControlWorker : IHostedService
{
    private readonly NcmIpMonitorWorkerlControl _control;

    public WorkerControlWorker(NcmIpMonitorWorkerlControl control)
    {
        _control = control;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _control.OnChange += OnControlChange;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _control.OnChange -= OnControlChange;
        return Task.CompletedTask;
    }

    private void OnControlChange()
    {
        // Every notification is checked, so a repeated Stopped runs the disconnect again.
        if (_control.State == NcmIpMonitorWorkerlControl.WorkerState.Stopped)
        {
            ProxyUsbCtList.DisconnectAllNcm();
            NcmState.OnKtDisconnected();
        }
    }
}
