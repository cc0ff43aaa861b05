/*
 * Main installer window: Create runs the actions parsed from the command line, and each button
 * runs one Installer operation on the directory typed into the path box. Every operation uses a
 * new Installer that writes to the TLog over TxtLog, and errors are logged and shown in a message
 * box. In command-line mode, Create fetches WireGuard configs first, then runs Start, Stop,
 * Uninstall and Install in that order. When --silent was given, it shuts the application down
 * after an action completes.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace BRIRENEX.UsbProxy.Installer
{
    public partial class MainWindow : Window
    {
        private TLog _Log;

        /// <summary>
        /// Installer prefixes this with the assembly name to find the embedded ZIP.
        /// </summary>
        private string resourceName = "BRIRENEX.UsbProxy.zip"; // Name der Ressource im Assembly
        /// <summary>
        /// Also used as the name of the firewall rule for the service executable, which Install
        /// recreates and Uninstall removes.
        /// </summary>
        private string serviceName = "Contoso BRIRENEX.UsbProxy Service";
        private string serviceDescription = "Zum Aufbau einer Verbindung für über USB angeschlossene ST-1506 Kartenterminals";

        /// <summary>
        /// Set only by Create from --countconfig. Without arguments it stays 0, so the Install
        /// button skips the WireGuard config step.
        /// </summary>
        private int countOfConfigs;

        public MainWindow()
        {
            InitializeComponent();

            // TxtLog exists only after InitializeComponent, so the logger must be built after that
            // call.
            _Log = new TLog(TxtLog);    

        }

        public async Task Create()
        {
            (string? hint, string targetDir, int countOfConfigs, string tmsurl, string user, string password, List<string> actions) = Arguments.Get();
            // The tuple items bind by position to Arguments.Get. Without command-line arguments,
            // Get yields the defaults and no actions.
            this.countOfConfigs = countOfConfigs;

            // The box shows --installdir or the default path. The buttons later read it back,
            // while command-line actions use targetDir directly.
            TxtTargetPath.Text = targetDir;

            // Hinweis ausgeben, wenn hint nicht null ist
            if(hint != null)
            {
                // Any hint blocks every action below, so a faulty command line only writes to the
                // log.
                _Log.Log(hint);
            }

            // Aktionen ausführen, wenn Argumente angegeben wurden und kein Hinweis vorliegt
            if (actions.Count > 0 && hint == null)
            {
                // Installer initialisieren
                Installer installer = new Installer(_Log);
                try
                {

                    // Konfigurationsdateien abrufen
                    if (actions.Contains("GetBrirenexConfig") && this.countOfConfigs > 0)
                    {
                        // A fetch error is shown but does not stop the following actions, so
                        // Install still runs with whatever .conf files remain.
                        string? errortext = await installer.GetConfigFiles(targetDir, countOfConfigs, tmsurl, user, password);
                        if (errortext != null)
                        {
                            MessageBox.Show("Fehler beim Abholen der Konfigurationsdateien:\n" + errortext, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }


                    // Start
                    if (actions.Contains("Start"))
                    {
                        await installer.Start(targetDir);
                        // Shutdown follows only an action that completed; an exception jumps to
                        // the catch and skips it.
                        if (actions.Contains("Silent")) Application.Current.Shutdown();
                    }
                    
                    // Stop
                    if (actions.Contains("Stop"))
                    {
                        await installer.Stop(targetDir);
                        if (actions.Contains("Silent")) Application.Current.Shutdown();
                    }

                    // Uninstall
                    if (actions.Contains("Uninstall"))
                    {
                        await installer.Uninstall(targetDir, serviceName);
                        if (actions.Contains("Silent")) Application.Current.Shutdown();
                    }

                    // Install
                    if (actions.Contains("Install"))
                    {
                        // Install gets countOfConfigs from the arguments, so with 0 it installs no
                        // WireGuard configs.
                        await installer.Install(targetDir, countOfConfigs, resourceName, serviceName, serviceDescription);
                        if (actions.Contains("Silent")) Application.Current.Shutdown();
                    }

                }
                catch (Exception ex)
                {
                    _Log.Log($"FEHLER: {ex.Message}");
                    MessageBox.Show($"Fehler bei der automatischen Installation:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

        }

        private void BtnBrowseTarget_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog folderDialog = new OpenFolderDialog();
            folderDialog.Title = "Zielverzeichnis für die Installation auswählen";
            // ShowDialog returns a nullable bool, so cancelling leaves the current path unchanged.
            if (folderDialog.ShowDialog() == true)
            {
                TxtTargetPath.Text = folderDialog.FolderName;
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text that contains a non-digit by marking the event handled, so 5
            // passes while 5a or - is blocked.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private async void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty path makes Directory.GetFiles in Installer throw, and this catch
                // reports the error.
                string targetDir = TxtTargetPath.Text.Trim();
                Installer installer = new Installer(_Log);
                await installer.Stop(targetDir);
            }
            catch (Exception ex)
            {
                _Log.Log($"FEHLER: {ex.Message}");
                MessageBox.Show($"Fehler beim Stoppen:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string targetDir = TxtTargetPath.Text.Trim();
                Installer installer = new Installer(_Log);
                await installer.Start(targetDir);
            }
            catch (Exception ex)
            {
                _Log.Log($"FEHLER: {ex.Message}");
                MessageBox.Show($"Fehler beim Starten:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnUninstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string targetDir = TxtTargetPath.Text.Trim();
                Installer installer = new Installer(_Log);
                await installer.Uninstall(targetDir, serviceName);
            }
            catch (Exception ex)
            {
                _Log.Log($"FEHLER: {ex.Message}");
                MessageBox.Show($"Fehler bei der Deinstallation:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnInstall_Click(object sender, RoutedEventArgs e)
        {

            string targetDir = TxtTargetPath.Text.Trim();
            // Only Install checks for an empty path before it starts; input made only of spaces is
            // empty after Trim.
            if (string.IsNullOrEmpty(targetDir))
            {
                MessageBox.Show("Bitte wählen Sie ein gültiges Zielverzeichnis aus.", "Dienst installieren", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Installer initialisieren
            Installer installer = new Installer(_Log);

            try
            {
                 await installer.Install(targetDir, countOfConfigs, resourceName, serviceName, serviceDescription);

            }
            catch (Exception ex)
            {
                _Log.Log($"FEHLER: {ex.Message}");
                MessageBox.Show($"Fehler bei der Installation:\n{ex.Message}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }


}
