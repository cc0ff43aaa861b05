using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows;

namespace BRIRENEX.UsbProxy.Installer
{
    // Haupt-Logik für den Installer

    public class Installer
    {

        /// <summary>
        /// Runs the service executable with switches and netsh for firewall rules; all progress
        /// goes to this log.
        /// </summary>
        private ILog _Log;

        public Installer(ILog Log)
        {
            this._Log = Log;
        }

        public async Task Start(string targetDir)
        {
            // The first .exe found anywhere below targetDir is taken as the service, so the
            // directory must hold the extracted files. With several .exe files the choice follows
            // GetFiles order. Stop, Uninstall and Install find it the same way.
            string[] exeFiles = Directory.GetFiles(targetDir, "*.exe", SearchOption.AllDirectories);
            if (exeFiles.Length == 0)
                throw new FileNotFoundException("Keine EXE-Datei im extrahierten Ordner gefunden.");
            string serviceExePath = exeFiles.First();
            _Log.Log("Starte Dienst...");
            // Yields to the dispatcher so the log line above appears before RunCommand blocks the
            // calling thread.
            await Task.Delay(1000);
            RunCommand(serviceExePath, "--start");
            _Log.Log("Start abgeschlossen!\n");
        }

        public async Task Stop(string targetDir)
        {
            string[] exeFiles = Directory.GetFiles(targetDir, "*.exe", SearchOption.AllDirectories);
            if (exeFiles.Length == 0)
                throw new FileNotFoundException("Keine EXE-Datei im extrahierten Ordner gefunden.");
            string serviceExePath = exeFiles.First();
            _Log.Log("Stoppe Dienst...");
            await Task.Delay(1000);
            RunCommand(serviceExePath, "--stop");
            _Log.Log("Stop abgeschlossen!\n");
        }

        public async Task Uninstall(string targetDir, string serviceName)
        {
            string[] exeFiles = Directory.GetFiles(targetDir, "*.exe", SearchOption.AllDirectories);
            if (exeFiles.Length == 0)
                throw new FileNotFoundException("Keine EXE-Datei im extrahierten Ordner gefunden.");
            string serviceExePath = exeFiles.First();
            _Log.Log("Deinstalliere Dienst...");
            await Task.Delay(1000);
            // RunCommand throws on a nonzero exit code, so the firewall rules below are removed
            // only after --uninstall succeeded.
            RunCommand(serviceExePath, "--uninstall");

            // These rule names must match the ones Install creates: the service name and the fixed
            // ICMP rule name.
            if(RuleExistsNetsh(serviceName))
            {
                _Log.Log("Lösche alte Firewall-Regel...");
                RemoveFirewallRule(serviceName);
            }
            if(RuleExistsNetsh("ICMPv4 Eingehend erlauben"))
            {
                _Log.Log("Lösche alte Firewall-Regel...");
                RemoveFirewallRule("ICMPv4 Eingehend erlauben");
            }
            _Log.Log("\nDeinstallation abgeschlossen!\n");
        }

        /// <summary>
        /// Returns null on success, otherwise the error text of a BRIRENEX call or an exception message.
        /// Only the outcome of the last call is kept, so a failed subnet followed by a successful
        /// one yields null.
        /// </summary>
        public async Task<string?> GetConfigFiles(string targetDirectory , int countOfConfigs, string brirenexUrl, string user, string password)
        {
            string? retVal = null;
            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            }
            try
            {
                DirectoryInfo di = new DirectoryInfo(targetDirectory);

                // Removes top-level .conf files before fetching. Files that cannot be deleted stay
                // and are later passed to the service by Install like fresh ones.
                FileInfo[] tempFiles = di.GetFiles("*.conf");
                foreach (FileInfo tempFile in tempFiles)
                {
                    try
                    {
                        tempFile.Attributes = FileAttributes.Normal; // Sicherstellen, dass keine Schreibschutzflags gesetzt sind
                        File.Delete(tempFile.FullName);
                    }
                    catch
                    {
                        // Datei möglicherweise in Verwendung, wird übersprungen
                    }
                }

                // BRIRENEX-Api mit letzten "/" abschließen
                if ( !brirenexUrl.EndsWith("/")) brirenexUrl += "/";

                // BRIRENEX Api initialisieren
                BrirenexApi tmsapi = new BrirenexApi(brirenexUrl);

                // Authentifizierung am BRIRENEX Server anhand von Benutzer und Passwort
                string? errortext = await tmsapi.getAuthTokenAsync(user, password);
                retVal = errortext;

                if (errortext == null)
                {
                    // Abfrage der WireGuard Subnetze anfragen
                    (errortext, List<WireGuardSubnet>? wireGuardSubnets) = await tmsapi.getWireGuardSubnets();
                    retVal = errortext;
                    if (errortext == null && wireGuardSubnets != null)
                    {
                        int i = 1;
                        // Only subnets with free configs are used, in ascending Subnet string
                        // order, with one config requested per subnet.
                        foreach (var subnet in wireGuardSubnets.Where(wg => wg.CountFreeConfigs > 0).OrderBy(wg => wg.Subnet))
                        {
                            // WireGuard-Config bei BRIRENEX abfragen
                            (errortext, List<WireGuardConfig>? wireGuardConfigs) = await tmsapi.getWireGuardConfigs(subnet.Subnet, 1);
                            retVal = errortext;
                            if (errortext == null && wireGuardConfigs != null)
                            {
                                // The file is named after the server's config Name. A name that
                                // resolves outside targetDirectory, or a config without File
                                // content, is skipped without an error.
                                if (wireGuardConfigs.Count > 0)
                                {
                                    // Dateinamen erstellen
                                    string fileName = System.IO.Path.Combine(targetDirectory, $"{wireGuardConfigs[0].Name}") + ".conf";

                                    // Inhalt der Konfigurationsdatei
                                    string? wgconf = wireGuardConfigs[0].File;

                                    // Wenn die Konfigurationsdatei nicht leer ist,
                                    // dann speicher sie im angegebenen Verzeichnis
                                    if (wgconf != null && IsPathInsideDirectory(targetDirectory, fileName))
                                    {
                                        // Datei erstellen
                                        System.IO.File.WriteAllText(fileName, wgconf);
                                    }
                                }
                            }
                            // i counts subnets visited, whether or not a file was written. With
                            // countOfConfigs 2: after subnet 1, i becomes 2 and the loop goes on;
                            // after subnet 2, i becomes 3 and it stops.
                            if (++i > countOfConfigs) // Wenn die maximale Anzahl an Konfigurationen erreicht oder überschritten ist, dann abbrechen
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the API or from writing files end the fetch and are returned as
                // text rather than thrown.
                retVal = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Step order: remove an existing service, extract the bundled ZIP, pass .conf files to the
        /// service, replace firewall rules, then uninstall, install and query the service.
        /// </summary>
        public async Task Install(string targetDirectory, int countOfConfigs, string resourceName, string serviceName, string serviceDescription)
        {

            _Log.Log("Starte Installationsprozess...\n");

            if (!Directory.Exists(targetDirectory))
            {
                Directory.CreateDirectory(targetDirectory);
            } 
            else
            {
                // Stoppt und deinstalliert den Dienst
                string[] exeFiles = Directory.GetFiles(targetDirectory, "*.exe", SearchOption.AllDirectories);
                if (exeFiles.Count() > 0)
                {
                    string serviceExePath = exeFiles.First();
                    _Log.Log("Prüfe auf bestehende Installation und Dienst...");
                    await Task.Delay(500);
                    // This runs outside the try below. A nonzero exit of the existing service's
                    // --uninstall throws and ends Install before any file is overwritten.
                    RunCommand(serviceExePath, "--uninstall");
                    await Task.Delay(1000);
                }
            }

            Assembly assembly = Assembly.GetExecutingAssembly();
            string? assemblyName = assembly.GetName().Name;
            // Manifest resources are looked up as "<assembly name>.<resourceName>". The embedded
            // ZIP must carry that name, or the stream is null.
            resourceName = $"{assemblyName}." + resourceName;

            try
            {
                        
                _Log.Log($"Erstelle Verzeichnis {targetDirectory}...");
                Directory.CreateDirectory(targetDirectory);
                _Log.Log("Entpacke Anwendungsdateien...");

                // ZIP-Datei aus Ressourcen laden
                using (Stream zipStream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (zipStream == null)
                    {
                        throw new FileNotFoundException("Die ZIP-Ressource wurde nicht gefunden.");
                    }
                    using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            string destinationPath = Path.Combine(targetDirectory, entry.FullName);
                            // Entries with an empty Name are directory entries, whose FullName
                            // ends with a slash.
                            if (string.IsNullOrEmpty(entry.Name)) // Ordner anlegen, falls nötig
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            else
                            {
                                // Overwrite is on, so a reinstall replaces the files of a previous
                                // one.
                                entry.ExtractToFile(destinationPath, true);
                            }

                        }
                    }

                }
                // Suche nach der exe Datei (Erster Fund wird genommen)
                string[] exeFiles = Directory.GetFiles(targetDirectory, "*.exe", SearchOption.AllDirectories);
                if (exeFiles.Length == 0)
                    throw new FileNotFoundException("Keine EXE-Datei im extrahierten Ordner gefunden.");
                string serviceExePath = exeFiles.First();

                // WireGuard-Konfigurationen installieren
                if(countOfConfigs > 0)
                {
                    _Log.Log($"\nStarte WireGuard Installation für {countOfConfigs} Konfigurationen...");

                    // Searched recursively, so .conf files from GetConfigFiles and any shipped in
                    // the ZIP are both candidates. The first countOfConfigs files in GetFiles
                    // order are used.
                    string[] confFiles = Directory.GetFiles(targetDirectory, "*.conf", SearchOption.AllDirectories);

                    if (confFiles.Length > 0)
                    {
                        _Log.Log("Prüfe und installiere WireGuard-Konfigurationen");
                        // WireGuard-Konfigurationen installieren
                        string argumentsConfigFiles = "--wgconfig";
                        int count = 0;
                        foreach (var f in confFiles)
                        {
                            if( count >= countOfConfigs)
                            {
                                break;
                            }
                            // Each path is quoted so paths with spaces stay one argument, e.g.
                            // --wgconfig "C:\Program Files\BRIRENEX.UsbProxy\a.conf" "C:\Program
                            // Files\BRIRENEX.UsbProxy\b.conf".
                            argumentsConfigFiles = argumentsConfigFiles + @" """ + f + @"""";
                            count++;
                        }
                        if (count > 0) RunCommand(serviceExePath, argumentsConfigFiles);
                        _Log.Log("WireGuard Installation abgeschlossen!\n");
                    }
                    else
                    {
                        // This box also appears in silent mode and waits for a click before the
                        // install goes on.
                        MessageBox.Show("Es wurde keine WireGuard Konfiguration gefunden. Die Installation wird weiter durchgeführt.", "WireGuard Konfigurationen installieren", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                // Firewall-Regeln für die Dienst-Datei setzen
                if(RuleExistsNetsh(serviceName))
                {
                    // Existing rules are removed first because netsh add rule creates another rule
                    // even when one with the same name exists.
                    _Log.Log("Lösche alte Firewall-Regel...");
                    RemoveFirewallRule(serviceName);
                }
                if(RuleExistsNetsh("ICMPv4 Eingehend erlauben"))
                {
                    _Log.Log("Lösche alte Firewall-Regel...");
                    RemoveFirewallRule("ICMPv4 Eingehend erlauben");
                }
                _Log.Log("Setzte Firewall-Regeln...");
                AddFirewallRule(serviceName, serviceExePath);
                AddFirewallIcmp("ICMPv4 Eingehend erlauben");

                // Stoppt und löscht einen ggf. bestehenden Dienst
                _Log.Log("Prüfe auf bestehende Installation/Dienst...");
                await Task.Delay(1000);
                // A second --uninstall with the freshly extracted executable clears any service
                // registration left before --install.
                RunCommand(serviceExePath, "--uninstall");

                // Installiert den Dienst im Windows-Dienste Manager
                _Log.Log("Registriere und starte Windows-Dienst...");
                RunCommand(serviceExePath, "--install");

                // Ruft den Dienst-Status ab
                _Log.Log("Frage Status des Windows-Dienstes ab...");
                // The status output is only logged, but a nonzero exit still throws through
                // RunCommand.
                RunCommand(serviceExePath, "--status");


                _Log.Log("Installation abgeschlossen!\n");
            }
            catch(Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Determines whether the given path lies within the specified base directory.
        /// </summary>
        private static bool IsPathInsideDirectory(string baseDirectory, string path)
        {
            // The trailing separator keeps a sibling with the same prefix out: base C:\Data
            // matches C:\Data\a.conf but not C:\Data2\a.conf. The comparison ignores case, as
            // Windows paths do.
            string basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Executes the specified external program with the given arguments, 
        /// captures its standard output and error streams, and forwards the output to the registered logger.
        /// </summary>
        /// <param name="command">The executable name or full path to the program to run.</param>
        /// <param name="argument">The command-line arguments passed to the program.</param>
        /// <exception cref="Exception">Thrown when the process exits with a non-zero exit code.</exception>
        private void RunCommand(string command, string argument)
        {
            ProcessStartInfo procInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = argument,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process process = Process.Start(procInfo)!;
            // Blocks the calling thread until the child closes stdout, while standard error is read
            // alongside. Standard error is only reported when the exit code is nonzero.
            Task<string> errorTask = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            _Log.Log(output);
            string error = errorTask.Result;
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception($"Fehler (Exit Code {process.ExitCode}): {error}");
        }

        /// <summary>
        /// Determines whether a Windows Defender Firewall rule with the specified name exists on the local computer.
        /// </summary>
        /// <param name="ruleName">The exact display name of the firewall rule to check.</param>
        /// <returns>
        /// <see langword="true"/> if a rule with the given name is found; otherwise, <see langword="false"/>.
        /// </returns>
        public bool RuleExistsNetsh(string ruleName)
        {
            // UseShellExecute must be false for the output to be redirected.
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "netsh";
            startInfo.Arguments = $"advfirewall firewall show rule name=\"{ruleName}\"";
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // Prüft, ob der Regelname in der Ausgabe vorkommt und exitCode 0 ist
                // A rule counts as present only when netsh exits with 0 and the output lacks its
                // German "no rule matches" text.
                return !output.Contains("Keine Regel entspricht den angegebenen Kriterien") && process.ExitCode == 0;

            }
        }

        /// <summary>
        /// Deletes a firewall rule with the specified name using netsh.
        /// </summary>
        /// <param name="ruleName">The name of the firewall rule to delete.</param>
        public void RemoveFirewallRule(string ruleName)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "netsh";
            startInfo.Arguments = $"advfirewall firewall delete rule name=\"{ruleName}\"";
            startInfo.RedirectStandardOutput = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using (Process process = Process.Start(startInfo))
            {
                // A failed delete is only logged, not thrown, so Install and Uninstall continue.
                process.WaitForExit();
                if (process.ExitCode == 0)
                {
                    _Log.Log($"Firewall-Regel \"{ruleName}\" erfolgreich gelöscht.");
                }
                else
                {
                    _Log.Log($"Fehler beim Löschen. ExitCode: {process.ExitCode}");
                }
            }
        }

        /// <summary>
        /// Adds a Windows Defender Firewall rule that allows inbound traffic for the specified program.
        /// </summary>
        /// <param name="ruleName">The display name for the firewall rule.</param>
        /// <param name="executablePath">The full path to the executable to allow through the firewall.</param>
        /// <exception cref="Exception">Thrown when the child process fails to start due to a Win32 error.</exception>
        private void AddFirewallRule(string ruleName, string executablePath)
        {
            // Regel erlauben
            string arguments = $"advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow program=\"{executablePath}\" enable=yes";
            // Verb runas only works with UseShellExecute true, which rules out redirecting output.
            // Declining the elevation prompt raises Win32Exception, which is rethrown as a plain
            // Exception; a nonzero netsh exit is only logged.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguments,
                Verb = "runas",  // Fordert Administratorrechte an
                CreateNoWindow = true,
                UseShellExecute = true
            };
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                    {
                        _Log.Log($"Firewall-Regel \"{ruleName}\" erfolgreich hinzugefügt.");
                    }
                    else
                    {
                        _Log.Log($"Fehler beim Hinzufügen. ExitCode: {process.ExitCode}");
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new Exception($"Fehler: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds an inbound firewall rule that allows ICMPv4 echo requests (ping).
        /// </summary>
        /// <param name="ruleName">The display name for the firewall rule.</param>
        /// <exception cref="Exception">Thrown when the child process fails to start due to a Win32 error.</exception>
        private void AddFirewallIcmp(string ruleName)
        {
            // Regel erlauben
            string arguments = $"advfirewall firewall add rule name=\"{ruleName}\" dir=in protocol=icmpv4:8,any action=allow";
            // icmpv4:8,any allows ICMP type 8, echo request, with any code. Process start and
            // errors are handled as in AddFirewallRule.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguments,
                Verb = "runas",  // Fordert Administratorrechte an
                CreateNoWindow = true,
                UseShellExecute = true
            };
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    if (process.ExitCode == 0)
                    {
                        _Log.Log($"Firewall-Regel \"{ruleName}\" erfolgreich hinzugefügt.");
                    }
                    else
                    {
                        _Log.Log($"Fehler beim Hinzufügen. ExitCode: {process.ExitCode}");
                    }
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new Exception($"Fehler: {ex.Message}");
            }
        }

    }
}
