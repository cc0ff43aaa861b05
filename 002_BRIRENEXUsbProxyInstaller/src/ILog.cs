/*
 * Declares a single-method contract for writing plain text messages to a log.
 */
namespace BRIRENEX.UsbProxy.Installer
{
    public interface ILog
    {
        void Log(string message);
    }
}
