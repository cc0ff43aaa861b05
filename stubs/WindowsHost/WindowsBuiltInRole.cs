// Stands in for the Windows API on Linux: System.Security.Principal.WindowsBuiltInRole, with the
// member ServiceInstaller uses (its Windows value).
namespace System.Security.Principal;

public enum WindowsBuiltInRole
{
    Administrator = 544
}
