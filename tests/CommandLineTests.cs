/*
 * Starts the built executable as a child process with command-line switches and checks its German
 * console text. One test walks a service through status, install, a refused second start, stop,
 * start and uninstall, probing the web port in between. Another feeds tunnel configuration files
 * to --wgconfig and checks both the printed adapters and the stored default proxy file. The last
 * test checks the help text, and that a non-root user gets only the same hint for every switch.
 */
using System.Net.Sockets;
using System.Text.Json;
using UsbProxy;
using Xunit;

/// <summary>
/// The command line of BRIRENEX.UsbProxy, run as the built program (its apphost, which --install
/// records as the service's binPath) inside the lab, where sc and wireguard are the stand-ins.
/// </summary>
public class CommandLineTests
{
    /// <summary>
    /// Parent!.Name takes the name of the folder above the test's own output directory, and the
    /// program is looked up under that same folder name in its bin directory.
    /// </summary>
    private static readonly string Exe = Path.Combine(Lab.Root, "001_UsbProxy", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "BRIRENEX.UsbProxy");

    /// <summary>
    /// Only the Output part of Lab.Run's result is kept, so exit codes are not checked by these
    /// tests.
    /// </summary>
    private static string Run(params string[] args) => Lab.Run(Exe, args, 60000).Output;

    /// <summary>
    /// True once the web host answers on localhost:1506, false when nothing does within the wait.
    /// </summary>
    private static bool WebHostListens()
    {
        // Up to 40 tries, 250 ms apart, gives a service that is still starting about ten seconds
        // to open its port.
        for (int i = 0; i < 40; i++)
        {
            try
            {
                // A completed connect is the whole check; the client is disposed at once and
                // nothing is sent.
                using var client = new TcpClient("localhost", 1506);
                return true;
            }
            catch (SocketException)
            {
                Thread.Sleep(250);
            }
        }
        return false;
    }

    [Fact]
    public void ServiceLifecycle()
    {
        // The finally block uninstalls again, so a failed assertion does not leave the service
        // installed for the tests that follow.
        try
        {
            Assert.Contains("ist nicht installiert.", Run("--status"));
            Assert.Contains("Dienst erfolgreich eingerichtet und gestartet.", Run("--install"));
            Assert.True(WebHostListens());
            var status = Run("--status");
            Assert.Contains("ist installiert.", status);
            Assert.Contains("ist gestartet.", status);
            // Running with no switch while the service is already running must be refused.
            Assert.Contains("kann nicht ein zweites Mal gestartet werden.", Run());
            Assert.Contains("Dienst gestoppt.", Run("--stop"));
            Assert.Contains("ist nicht gestartet.", Run("--status"));
            Assert.Contains("Dienst gestartet.", Run("--start"));
            Assert.True(WebHostListens());
            Assert.Contains("Dienst erfolgreich deinstalliert.", Run("--uninstall"));
            Assert.Contains("ist nicht installiert.", Run("--status"));
        }
        finally
        {
            Run("--uninstall");
        }
    }

    [Fact]
    public void WgConfigActivatesTunnelsAndStoresThemAsDefaultProxies()
    {
        // --wgconfig resets the terminal list and the default proxies; both are put back after.
        var data = environment.getStdDirectory();
        // Each file's bytes are kept, or null when the file did not exist, so the finally block
        // can either restore it exactly or delete it.
        var saved = new[] { "BRIRENEX.UsbProxy.list", "BRIRENEX.UsbProxy.proxy" }
            .ToDictionary(f => Path.Combine(data, f), f => File.Exists(Path.Combine(data, f)) ? File.ReadAllBytes(Path.Combine(data, f)) : null);
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            // The first file has an interface and a peer section, and the second has only an
            // interface, so both shapes go through the same switch.
            File.WriteAllText(Path.Combine(dir.FullName, "wgcltest1.conf"), "[Interface]\nPrivateKey = x\nAddress = 10.200.71.1/24\n\n[Peer]\nAllowedIPs = 10.200.71.0/24\n");
            File.WriteAllText(Path.Combine(dir.FullName, "wgcltest2.conf"), "[Interface]\nAddress = 10.200.72.1/24\n");
            // This path is never created, to check that one missing file is reported while the
            // other files are still applied.
            var missing = Path.Combine(dir.FullName, "missing.conf");

            var output = Run("--wgconfig", Path.Combine(dir.FullName, "wgcltest1.conf"), Path.Combine(dir.FullName, "wgcltest2.conf"), missing);

            Assert.Contains("Die Schnittstelle wgcltest1 wurde aktiviert.", output);
            Assert.Contains("Die Schnittstelle wgcltest2 wurde aktiviert.", output);
            Assert.Contains("\"" + missing + "\" wird nicht gefunden!", output);
            Assert.Contains("Adapter=wgcltest1, Beschreibung=wgcltest1, IP=10.200.71.1", output);
            Assert.Contains("Adapter=wgcltest2, Beschreibung=wgcltest2, IP=10.200.72.1", output);
            var proxies = JsonSerializer.Deserialize<List<ProxyKon>>(File.ReadAllText(Path.Combine(data, "BRIRENEX.UsbProxy.proxy")))!;
            // Both adapters are stored in argument order, each with its interface address minus
            // the prefix length, and with port 4742.
            Assert.Equal(new[] { "wgcltest1 10.200.71.1 4742", "wgcltest2 10.200.72.1 4742" },
                proxies.Select(p => $"{p.adapter} {p.adapterIpAddress} {p.adapterPort}"));

            Assert.Contains("Geben Sie einen oder mehrere Dateipfade", Run("--wgconfig"));
        }
        finally
        {
            // Interfaces are removed by the names the output reported, which come from each file's
            // name.
            Lab.Run("ip", new[] { "link", "del", "wgcltest1" });
            Lab.Run("ip", new[] { "link", "del", "wgcltest2" });
            File.Delete(Path.Combine(data, "wgcltest1.conf"));
            File.Delete(Path.Combine(data, "wgcltest2.conf"));
            foreach (var (file, content) in saved)
            {
                if (content == null)
                    File.Delete(file);
                else
                    File.WriteAllBytes(file, content);
            }
            dir.Delete(true);
        }
    }

    [Fact]
    public void UnknownSwitchPrintsHelpAndNonRootOnlyTheHint()
    {
        Assert.Contains("Geben Sie eines der folgenden Argumente an:", Run("--help"));
        foreach (var arg in new[] { "--status", "--install", "--uninstall", "--start", "--stop", "--wgconfig", "--help" })
        {
            // setpriv runs the program as uid and gid 65534 with no supplementary groups, so the
            // process has no root rights.
            var (_, output) = Lab.Run("setpriv", new[] { "--reuid=65534", "--regid=65534", "--clear-groups", Exe, arg });
            // The hint alone is expected for every switch, including --help.
            Assert.Equal("Starten Sie die Diensteinstallation als Administrator.", output.Trim());
        }
    }
}
