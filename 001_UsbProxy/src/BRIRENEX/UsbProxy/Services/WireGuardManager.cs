using System.Diagnostics;

namespace BRIRENEX.UsbProxy.Services;

/// <summary>
/// Imports WireGuard configurations into the data folder and installs them as tunnel services.
/// </summary>
public class WireGuardManager
{
    /// <summary>
    /// Saves the configuration as &lt;name&gt;.conf in the data folder. Returns null on success,
    /// otherwise the error text.
    /// </summary>
    public static string? Import(string name, string content)
    {
        try
        {
            File.WriteAllText(ConfigPath(name), content);
            return null;
        }
        catch (Exception ex)
        {
            return "Die Schnittstelle " + name + " konnte nicht importiert werden: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs "wireguard /installtunnelservice &lt;config&gt;" for an imported configuration.
    /// Returns null on success, otherwise the error text.
    /// </summary>
    public static async Task<string?> Activate(string name)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "wireguard",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add("/installtunnelservice");
            startInfo.ArgumentList.Add(ConfigPath(name));
            using var process = Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            await output;
            if (process.ExitCode != 0)
                return "Die Schnittstelle " + name + " konnte nicht aktiviert werden: " + error.Trim();
            return null;
        }
        catch (Exception ex)
        {
            return "Die Schnittstelle " + name + " konnte nicht aktiviert werden: " + ex.Message;
        }
    }

    private static string ConfigPath(string name) => Path.Combine(environment.getStdDirectory(), name + ".conf");
}
