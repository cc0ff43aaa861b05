// Stands in for the Windows API on Linux: System.ServiceProcess.TimeoutException, thrown by
// ServiceController.WaitForStatus when the wait ends before the status is reached.
namespace System.ServiceProcess;

public class TimeoutException : SystemException
{
    public TimeoutException(string? message) : base(message)
    {
    }
}
