/*
 * Installs, starts, stops and removes a Windows service that runs the current executable.
 * Creation, description and deletion run sc.exe through RunCommand, which throws on a non-zero
 * exit code, while start, stop and status go through ServiceController. Most public methods catch
 * their own exceptions and print a German message to the console, so callers learn about failures
 * only from that output or, for the two bool checks, from a false result.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceProcess;

namespace BRIRENEX.UsbProxy.Services;

public static class ServiceInstaller
{
    /// <summary>
    /// Used both as the sc.exe name and for every ServiceController lookup, so every method here
    /// finds only the service that was created under this exact string.
    /// </summary>
    private static string _serviceName = "Callarix BRIRENEX.UsbProxy Service";

    private static string _serviceDescription = "Proxy für an USB angeschlossene ST-1506 Kartenterminals";

    /// <summary>
    /// Prüft, ob das aktuelle Programm mit Administratorrechten läuft.
    /// </summary>
    public static bool IsRunningAsAdministrator()
    {
        // Checks the token of the current process, so under UAC an administrator who did not start
        // the program elevated gets false.
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Liefert den Namen des Dienstes.
    /// </summary>
    public static string ServiceName()
    {
		return _serviceName;
    }

	/// <summary>
	/// Prüft, ob der Dienst bereits installiert ist.
	/// </summary>
	public static bool IsServiceInstalled()
    {
        try
        {
            using var controller = new ServiceController(_serviceName);
            _ = controller.Status; // Löst Ausnahme aus, wenn nicht vorhanden
            return true;
        }
        catch
        {
            // Any exception, including missing rights, counts as not installed.
            return false;
        }
    }

    /// <summary>
    /// Führt die Installation des Systemdienstes durch (benötigt Adminrechte).
    /// </summary>
    public static void InstallAndStartSelf()
    {
        // Pfad zur aktuell laufenden .exe bzw .dll ermitteln
        string fileName = Process.GetCurrentProcess().MainModule.FileName;

        // Dienst via sc.exe anlegen, beschreiben und starten
        string scCommand = $"create \"{_serviceName}\" binPath= \"{fileName}\" start= auto";
        string scDescription = $"description \"{_serviceName}\" \"{_serviceDescription}\"";
        string scStart = $"start \"{_serviceName}\"";

        // The three sc calls depend on each other in this order; when create fails, RunCommand
        // throws and neither description nor start is attempted.
        try
        {
            RunCommand("sc", scCommand);
            RunCommand("sc", scDescription);
            RunCommand("sc", scStart);
            Console.WriteLine("Dienst erfolgreich eingerichtet und gestartet.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Fehler bei der Selbstinstallation: " + ex.Message);
        }
    }

    /// <summary>
    /// Deinstalliert und löscht den Systemdienst (benötigt Adminrechte).
    /// </summary>
    public static void UninstallService()
    {
        Console.WriteLine($"Deinstalliere Dienst '{_serviceName}'...");
        // StopService swallows its own errors, so the delete is still attempted when the stop
        // failed or the service is missing.
        StopService(); // Erst stoppen

        try
        {
            // Löschen via sc.exe delete
            RunCommand("sc", $"delete \"{_serviceName}\"");
            Console.WriteLine("Dienst erfolgreich deinstalliert.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Fehler beim Löschen des Dienstes (Admin-Rechte erforderlich?): {ex.Message}");
        }
    }

    /// <summary>
    /// Startet den Systemdienst.
    /// </summary>
    public static void StartService()
    {
        Console.WriteLine($"Starte Dienst '{_serviceName}'...");
        try
        {
            using var controller = new ServiceController(_serviceName);
            if (controller.Status != ServiceControllerStatus.Running)
            {
                Console.WriteLine("Starte Dienst...");
                controller.Start();
                // If the service is not running after 10 seconds, WaitForStatus throws and the
                // catch below only prints a note.
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                Console.WriteLine("Dienst gestartet.");
            }
            else
            {
                Console.WriteLine("Dienst ist schon gestartet.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Hinweis beim Starten: {ex.Message}");
        }
    }

    /// <summary>
    /// Prüft, ob der Systemdienst läuft.
    /// </summary>
    public static bool ServiceIsRunning()
    {
		bool isRunning = false;
		try
        {
            using var controller = new ServiceController(_serviceName);
			// Reading Status throws for an unknown service, which leaves the result false.
			isRunning = (controller.Status == ServiceControllerStatus.Running);
		}
        catch (Exception ex)
        {

        }
		return isRunning;
	}

    /// <summary>
    /// Stoppt den Systemdienst.
    /// </summary>
    public static void StopService()
    {
        Console.WriteLine($"Stoppe Dienst '{_serviceName}'...");
        try
        {
            using var controller = new ServiceController(_serviceName);
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                Console.WriteLine("Stoppe laufenden Dienst...");
                controller.Stop();
                // Stopping may take up to 30 seconds before a timeout is reported as a note.
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                Console.WriteLine("Dienst gestoppt.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Hinweis beim Stoppen: {ex.Message}");
        }
    }

    private static void RunCommand(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        using var process = Process.Start(startInfo);
        process.WaitForExit();
        // A non-zero exit code becomes an exception carrying the command line and the stderr text;
        // the install and uninstall sequences stop on this exception.
        if (process.ExitCode != 0)
        {
            var err = process.StandardError.ReadToEnd();
            throw new InvalidOperationException($"Befehl fehlgeschlagen ({fileName} {arguments}): {err}");
        }
    }
}
