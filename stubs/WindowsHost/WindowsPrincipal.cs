// Stands in for the Windows API on Linux: System.Security.Principal.WindowsPrincipal, with the
// members ServiceInstaller calls. Administrator means the process runs as root.
namespace System.Security.Principal;

public class WindowsPrincipal
{
    private readonly WindowsIdentity _identity;

    public WindowsPrincipal(WindowsIdentity ntIdentity)
    {
        _identity = ntIdentity;
    }

    public bool IsInRole(WindowsBuiltInRole role) => role == WindowsBuiltInRole.Administrator && _identity.IsPrivileged;
}
