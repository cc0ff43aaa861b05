/*
 * Parses the process command line into static state for the installer. Prove walks every argument,
 * records option values and a list of actions, and sets a German hint text when it finds a
 * problem. Get then hands that state out as one tuple, so Prove must run first for the values to
 * reflect the command line; otherwise Get yields the field defaults and an empty action list. App
 * calls Prove only when arguments were passed, and shows the window unless Prove returns true.
 * MainWindow reads Get to decide what to run.
 */
using System.Collections.Generic;
using System.Linq;

namespace BRIRENEX.UsbProxy.Installer
{
    // Soll der Installer über Konsole oder via Switches ausgeführt werden?

    class Arguments
    {

        // Ist der installer Silent aufgerufen worden?
        public static bool Prove()
        {
            // Prüfung und Extraktion der Argumente
            // ====================================
            foreach (string arg in Args)
            {

                // BRIRENEX Url
                if (arg == "--tmsurl")
                {
                    // IndexOf finds the first place where the switch occurs, so if a switch is
                    // given twice, both passes read the value after the first one.
                    int index = Args.IndexOf(arg);
                    // The switch must not be the last argument: a command line ending in --tmsurl
                    // takes the else branch, which sets the hint and stops the scan.
                    if (index < Args.Length - 1)
                    {

                        // A following token that starts with -- is taken as the next switch, not
                        // as a value, so --tmsurl --silent is rejected.
                        if(Args[index + 1].StartsWith("--"))
                        {
                            hint = "Mit dem Argument --tmsurl muss ein Url angegeben werden!";
                            // break ends the whole foreach, so arguments after the faulty one are
                            // never parsed and no further actions are recorded.
                            break;
                        }
                        else
                        {
                            // The foreach visits the value token again later, and because it
                            // matches no switch, no branch acts on it.
                            tmsurl = Args[index + 1];
                            // --tmsurl, --user and --password each add "GetBrirenexConfig", so the list
                            // may hold it up to three times. Only Contains is ever used on it.
                            actions.Add("GetBrirenexConfig");
                        }

                    }
                    else
                    {
                        hint = "Mit dem Argument --tmsurl muss eine Url angegeben werden!";
                        break;
                    }
                }
                
                // Anzahl der zu installierenden Konfigurationen in
                // BRIRENEX Server bei Api WgGetConfig Endpoint casen
                else if (arg == "--countconfig")
                {
                    int index = Args.IndexOf(arg);
                    if (index < Args.Length - 1)
                    {
                        // TryParse writes 0 to countconfig when the text is not an integer, so
                        // --countconfig 3 gives 3 while --countconfig drei gives 0. The value is
                        // not checked for a leading --.
                        if(int.TryParse(Args[index + 1], out countconfig))
                        {
                        }
                        else
                        {
                            // Unlike the other options, this error does not break, so scanning
                            // goes on. The hint still makes Prove return false and keeps
                            // MainWindow from running any action.
                            hint = "Mit dem Argument --countconfig muss eine Zahl angegeben werden!";
                        }
                    }
                    else
                    {
                        hint = "Mit dem Argument --countconfig muss eine Zahl angegeben werden!";
                        break;
                    }
                }

                // Brirenex User
                else if (arg == "--user")
                {
                    int index = Args.IndexOf(arg);
                    if (index < Args.Length - 1)
                    {
                        if (Args[index + 1].StartsWith("--"))
                        {
                            hint = "Mit dem Argument --user muss ein Benutzer angegeben werden!";
                            break;
                        }
                        else
                        {
                            // When --user or --password is absent, the field default is what Get
                            // returns.
                            user = Args[index + 1];
                            actions.Add("GetBrirenexConfig");
                        }

                    }
                    else
                    {
                        hint = "Mit dem Argument --user muss ein Benutzer angegeben werden!";
                        break;
                    }
                }

                // Brirenex Password
                else if (arg == "--password")
                {
                    int index = Args.IndexOf(arg);
                    if (index < Args.Length - 1)
                    {
                        if(Args[index + 1].StartsWith("--"))
                        {
                            hint = "Mit dem Argument --password muss ein Passwort angegeben werden!";
                            break;
                        }
                        else
                        {
                            password = Args[index + 1];
                            actions.Add("GetBrirenexConfig");
                        }

                    }
                    else
                    {
                        hint = "Mit dem Argument --password muss ein Passwort angegeben werden!";
                        break;
                    }
                }

                // Installationsverzeichnis
                else if (arg == "--installdir")
                {
                    int index = Args.IndexOf(arg);
                    if (index < Args.Length - 1)
                    {
                        // Only the directory is stored, because --installdir adds no action; given
                        // on its own it ends in the no-known-argument hint.
                        if(Args[index + 1].StartsWith("--"))
                        {
                            hint = "Mit dem Argument --installdir muss ein Verzeichnis angegeben werden!";
                            break;
                        }
                        else installdir = Args[index + 1];
                    }
                    else
                    {
                        hint = "Mit dem Argument --installdir muss ein Verzeichnis angegeben werden!";
                        break;
                    }
                }

                // Starten
                else if (arg == "--start")
                {
                    // Each of the four service switches checks whether one of the other three is
                    // already recorded. A repeat of the same switch passes, so --start --start
                    // records Start twice, while --start --stop stops at --stop with the hint.
                    if (actions.Any(new List<string> { "Stop", "Install", "Uninstall" }.Contains))
                    {
                        hint = "Von den Argumenten --start, --stop, --install und --uninstall darf jeweils nur ein Argument angegeben werden!";
                        break;
                    }
                    else
                    {
                        actions.Add("Start");
                    }
                }
                
                // Stoppen
                else if (arg == "--stop")
                {
                    if (actions.Any(new List<string> { "Start", "Install", "Uninstall" }.Contains))
                    {
                        hint = "Von den Argumenten --start, --stop, --install und --uninstall darf jeweils nur ein Argument angegeben werden!";
                        break;
                    }
                    else
                    {
                        actions.Add("Stop");
                    }
                }
                
                // Installieren
                else if (arg == "--install")
                {
                    if (actions.Any(new List<string> { "Stop", "Start", "Uninstall" }.Contains))
                    {
                        hint = "Von den Argumenten --start, --stop, --install und --uninstall darf jeweils nur ein Argument angegeben werden!";
                        break;
                    }
                    else
                    {
                        actions.Add("Install");
                    }
                }
                
                // Deinstallieren
                else if (arg == "--uninstall")
                {
                    if (actions.Any(new List<string> { "Stop", "Install", "Start" }.Contains))
                    {
                        hint = "Von den Argumenten --start, --stop, --install und --uninstall darf jeweils nur ein Argument angegeben werden!";
                        break;
                    }
                    else
                    {
                        actions.Add("Uninstall");
                    }
                }
                // Silent
                else if (arg == "--silent")
                {
                    // --silent only adds a flag, but that flag is what lets Prove return true.
                    actions.Add("Silent");
                }

            }

            // Anwenden der Optionen
            // =====================

            // Hinweis, wenn der Installer silent ohne weitere Aktion gestartet wurde
            if (actions.Contains("Silent") && hint == null && actions.Count == 1)
            {
                // Silent as the only entry means there is nothing to do, e.g. just --silent. This
                // check needs hint to be null, while the two checks below apply whatever the loop
                // left and can replace its hint.
                hint = "Sie haben den Installer mit --silent gestartet, haben aber kein weiteres Argument angegeben!";
            }
            // Hinweis, wenn Konfigurationen abgerufen werden sollen, aber --countconfig fehlt
            else if (actions.Contains("GetBrirenexConfig") && countconfig == 0)
            {
                // Reached for --tmsurl, --user or --password without a nonzero --countconfig,
                // because all three record GetBrirenexConfig.
                hint = "Sie haben den Installer mit --tmsurl gestartet, haben aber --countconfig nicht definiert!";
            }

            // Hindweis, wenn keine gültig Option 
            else if (actions.Count == 0)
            {
                // An empty list covers both unknown switches and a scan that broke before any
                // action was recorded.
                hint = "Sie haben kein bekanntes Argument für eine Aktion eingegeben!";
            }

            // True only for a parse with no hint that includes --silent, e.g. --install --silent,
            // and App then skips showing the window. --install alone returns false, so the window
            // opens and Create still runs the action.
            return (hint == null && actions.Contains("Silent"));

        }

        public static (string, string, int, string, string, string, List<string>) Get()
        {
            // The tuple order is hint, installdir, countconfig, tmsurl, user, password, actions.
            // MainWindow.Create deconstructs it by position, so both must change together. The
            // actions item is a reference to the static list itself.
            return (hint, installdir, countconfig, tmsurl, user, password, actions);
        }

        // +++++++++++
        // Definitions
        // +++++++++++

        // Kommandozeilenargumente
        static string[] Args = System.Environment.GetCommandLineArgs();
        /// <summary>
        /// Null means no problem was found; the first problem sets it and, in most branches, also
        /// ends the scan.
        /// </summary>
        static string? hint = null;

        // Installationsverzeichnis und Default-Installationspfad im Programme-Verzeichnis
        // ==============================================================================

        // Release-Directory
        static string installdir = @"C:\Program Files\BRIRENEX.UsbProxy";

        // BRIRENEX Url
        static string tmsurl = @"https://brirenex.service.example/brirenex/api";

        // BRIRENEX Username,
        static string user = "Admin";

        // BRIRENEX Password
        static string password = "<password>";

        // BRIRENEX Anzahl abzurufender Konfigurationen
        static int countconfig = 0;

        // Startaction
        static List<string> actions = new List<string>();



    }
}
