/*
 * Holds a shared running or stopped flag and a cancellation token for a background worker. It
 * starts in Running and raises OnChange on every transition. Stopping cancels the token. Starting
 * again replaces the cancelled source, so consumers must read WorkerToken again after a restart to
 * get a live token.
 */
using System.Threading;
using BRIRENEX.UsbProxy.Controls;

public class NcmIpMonitorWorkerlControl
{
    public event Action? OnChange;
    private CancellationTokenSource _cts = new();
    public CancellationToken WorkerToken => _cts.Token;
    public enum WorkerState { Running, Stopped }
    public WorkerState State { get; private set; } = WorkerState.Running;
    public void StartWorker()
    {
        if (_cts.IsCancellationRequested)
        {
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }
        State = WorkerState.Running;
        NotifyStateChanged();
    }
    public void StopWorker()
    {
        _cts.Cancel();
        State = WorkerState.Stopped;
        NotifyStateChanged();
    }
    public void ChangeWorkerStatus()
    {
        if (State == WorkerState.Stopped)
            StartWorker();
        else
            if (State == WorkerState.Running)
            StopWorker();
    }

    private void NotifyStateChanged() => OnChange?.Invoke();
}
