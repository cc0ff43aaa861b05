using System.Windows;
using System.Security.Principal;


namespace BRIRENEX.UsbProxy.Installer
{
    public partial class App : Application
    {
        /// <summary>
        /// Checks whether the current process is running with administrative privileges.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the current user is a member of the built-in Administrators group;
        /// otherwise, <c>false</c>.
        /// </returns>
        /// <remarks>
        /// This method evaluates the role membership of the current Windows identity and checks
        /// for the <see cref="WindowsBuiltInRole.Administrator"/> role. It returns the Boolean
        /// result of that role check.
        /// </remarks>
        /// <exception cref="System.Security.SecurityException">Thrown when the security context does not permit querying the current identity or role.</exception>
        private bool IsRunningAsAdministrator()
        {
            // Windows-Identität des aktuellen Prozesses holen
            using (
                WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                // Prüfen, ob der Benutzer in den Administratoren-Rollen ist
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        /// <summary>
        /// Handles the application's Startup event, 
        /// creates the main window, and displays it 
        /// or performs actions accordingly.
        /// </summary>
        /// <param name="sender">The source of the startup event.</param>
        /// <param name="e">A <see cref="StartupEventArgs"/> containing the event data.</param>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            
            // Stays false when there are no arguments, so the window is always shown in that case.
            bool actions = false;
            if (e.Args.Length > 0)
            {
                // Prove reads Environment.GetCommandLineArgs itself, not e.Args. e.Args only
                // decides whether parsing runs at all.
                actions = Arguments.Prove();
            }
            MainWindow mainWindow = new MainWindow();
            // Create runs synchronously up to its first await, and its Task is not awaited. Show
            // can therefore run while a command-line action is still in progress.
            mainWindow.Create();
            // Kein automatisches Öffnen des Fensters, wenn ein Kommandozeilenargument als Silent angegeben wurde
            if(!actions) mainWindow.Show();
        }
    }
}
