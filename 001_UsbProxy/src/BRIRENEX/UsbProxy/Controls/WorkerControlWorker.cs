using BRIRENEX.UsbProxy.Services;

namespace BRIRENEX.UsbProxy.Controls;

/// <summary>
/// Marks every terminal disconnected when the NCM monitor is switched off.
/// </summary>
public class WorkerControlWorker : BackgroundService
{
    private readonly NcmIpMonitorWorkerlControl _control;

    public WorkerControlWorker(NcmIpMonitorWorkerlControl control)
    {
        _control = control;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _control.OnChange += OnControlChange;
        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _control.OnChange -= OnControlChange;
        }
    }

    private void OnControlChange()
    {
        if (_control.State == NcmIpMonitorWorkerlControl.WorkerState.Stopped)
        {
            ProxyUsbCtList.DisconnectAllNcm();
            NcmState.OnKtDisconnected();
        }
    }
}
