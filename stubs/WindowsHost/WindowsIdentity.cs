// Stands in for the Windows API on Linux: System.Security.Principal.WindowsIdentity, with the
// members ServiceInstaller calls. The identity is the running process; it is privileged when root.
namespace System.Security.Principal;

public class WindowsIdentity : IDisposable
{
    internal bool IsPrivileged { get; } = Environment.IsPrivilegedProcess;

    public static WindowsIdentity GetCurrent() => new WindowsIdentity();

    public void Dispose()
    {
    }
}
