// Stands in for the Windows API on Linux: System.ServiceProcess.ServiceController, with the members
// ServiceInstaller calls. A service is a folder in $WINDOWSHOST_STATE (default
// /var/lib/windowshost) named after it, shared with stubs/sc: binPath, description and, while it
// was started, pid. It runs while the process of pid is alive.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

public class ServiceController : IDisposable
{
    private const int SIGTERM = 15;

    private readonly string _name;

    public ServiceController(string name)
    {
        _name = name;
    }

    private string Folder => Path.Combine(Environment.GetEnvironmentVariable("WINDOWSHOST_STATE") ?? "/var/lib/windowshost", _name);

    private string PidFile => Path.Combine(Folder, "pid");

    /// <summary>
    /// Throws InvalidOperationException when no such service exists. The service's own process,
    /// started by the service manager, sees StartPending.
    /// </summary>
    public ServiceControllerStatus Status
    {
        get
        {
            if (!File.Exists(Path.Combine(Folder, "binPath")))
                throw new InvalidOperationException($"Cannot open '{_name}' service on computer '.'.");
            var pid = RecordedPid();
            if (pid == null || !IsAlive(pid.Value))
                return ServiceControllerStatus.Stopped;
            return pid == Environment.ProcessId ? ServiceControllerStatus.StartPending : ServiceControllerStatus.Running;
        }
    }

    /// <summary>
    /// Starts the service through "sc start", which holds the start logic.
    /// </summary>
    public void Start()
    {
        var startInfo = new ProcessStartInfo("sc")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add("start");
        startInfo.ArgumentList.Add(_name);
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Cannot start service '{_name}' on computer '.'. {error.Trim()}{output.Result.Trim()}");
    }

    /// <summary>
    /// Sends SIGTERM to the service's process (the host shuts down gracefully) and clears the pid
    /// once the process is gone.
    /// </summary>
    public void Stop()
    {
        var status = Status;
        var pid = RecordedPid();
        if (status == ServiceControllerStatus.Stopped || pid == null)
            throw new InvalidOperationException($"Cannot stop '{_name}' service on computer '.'. The service has not been started.");
        if (kill(pid.Value, SIGTERM) != 0)
            throw new InvalidOperationException($"Cannot stop '{_name}' service on computer '.'. kill: error {Marshal.GetLastPInvokeError()}");
        while (IsAlive(pid.Value))
            Thread.Sleep(100);
        File.Delete(PidFile);
    }

    /// <summary>
    /// Throws System.ServiceProcess.TimeoutException when the status is not reached in time.
    /// </summary>
    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        while (Status != desiredStatus)
        {
            if (watch.Elapsed >= timeout)
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(250);
        }
    }

    public void Dispose()
    {
    }

    private int? RecordedPid() => File.Exists(PidFile) && int.TryParse(File.ReadAllText(PidFile).Trim(), out var pid) ? pid : null;

    /// <summary>
    /// A process that ended but was not reaped (state Z) counts as gone.
    /// </summary>
    private static bool IsAlive(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            return stat[stat.LastIndexOf(')') + 2] != 'Z';
        }
        catch (IOException)
        {
            return false;
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
