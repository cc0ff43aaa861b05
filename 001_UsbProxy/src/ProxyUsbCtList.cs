using System.Net;
using System.Text;
using System.Text.Json;
using CtApi;
using BRIRENEX.UsbProxy;
using UsbProxy;

/// <summary>
/// Vorlage um die Kartenterminal Ch Informationen zu speichern
/// </summary>

public class ProxyUsbCt
{
    /// <summary>
    /// KT SMTP Informationen
    /// </summary>
    public CTAPIDeviceStatus Ct { get; set; }

    /// <summary>
    /// KT Ncm Device Informationen
    /// </summary>
    public NcmProperty Ncm { get; set; }

    /// <summary>
    /// Kt Proxy Informationen
    /// </summary>
    public List<ProxyKon> Proxy { get; set; }

}

/// <summary>
/// Liste der verfügbaren Kartenterminals
/// </summary>
public class ProxyUsbCtList
{

    /// <summary>
    /// These names must stay declared above the two fields below. Static initializers run in text
    /// order, and FetchProxy and Fetch read these names.
    /// </summary>
    private static string _configFile = "BRIRENEX.UsbProxy.list";
    private static string _configFileProxy = "BRIRENEX.UsbProxy.proxy";
    /// <summary>
    /// Default adapters load before the terminal list. Each Fetch method also assigns its own
    /// field, and the initializer then stores the same result again.
    /// </summary>
    static List<ProxyKon> _defaultproxies = FetchProxy();
    static List<ProxyUsbCt> _kartenterminalListe = Fetch();



    /// <summary>
    /// Liste zurücksetzen
    /// </summary>
    public static void Reset()
    {
        // Replaces the list object, so a list obtained earlier from Get keeps the old entries.
        // Remove() clears in place instead.
        _kartenterminalListe = new List<ProxyUsbCt>();
        Store();
    }
    /// <summary>
    /// Liste der KTs zurück gegeben
    /// </summary>
    /// <returns></returns>
    public static List<ProxyUsbCt> Get()
    {
        // Returns the live list. Changes made through it reach the file only at the next Store.
        return _kartenterminalListe;
    }




    /// <summary>
    /// Liste der KTs zum Auswählen
    /// </summary>
    /// <returns></returns>
    public static List<(string, string)> GetSelectCardTerminals()
    {
        // Pairs are (IP, device name) in current list order.
        return _kartenterminalListe.Select(k => (k.Ct.ipAddress, k.Ct.deviceName)).ToList();
    }

    /// <summary>
    /// Tuta die Kommunikation am Adapter des Terminals starten
    /// </summary>
    /// <param name="deviceName"></param>
    /// <param name="adapter"></param>
    /// <returns></returns>
    public static List<ProxyUsbCt> ChangeActiveStatus(String deviceName, String adapter)
    {
        // Flips every adapter with this name on every entry with this device name. Two matching
        // adapters are both flipped, not set to one value.
        foreach (var proxy in _kartenterminalListe.Where(k => k.Ct.deviceName == deviceName)
                                                  .SelectMany(p => p.Proxy)
                                                  .Where(a => a.adapter == adapter))
        {
            proxy.activated = !proxy.activated;
        }
        Store();
        return _kartenterminalListe;

    }

    /// <summary>
    /// Adapter des Kartenterminals im Eintrag aktualisieren
    /// </summary>
    /// <param name="deviceName"></param>
    /// <param name="index"></param>
    /// <param name="adapter"></param>
    /// <returns></returns>
    public static List<ProxyUsbCt> ChangeAdapter(String deviceName, Int32 index, ProxyKon adapter)
    {
        // Throws InvalidOperationException when no entry has this device name.
        var kt = _kartenterminalListe.Where(k => k.Ct.deviceName == deviceName).First();

        // An index at or past the end appends instead, so index 5 on two adapters adds a third at
        // position 2. A negative index passes this test and throws on the indexer.
        if (kt.Proxy.Count > index)
        {
            // The assignment sits in Select and runs only because FirstOrDefault pulls one item,
            // so only the first entry with this name changes.
            _kartenterminalListe.Where(k => k.Ct.deviceName == deviceName)
                               .Select(k => k.Proxy[index] = adapter).FirstOrDefault();

        }
        else
        {
            _kartenterminalListe.Where(k => k.Ct.deviceName == deviceName)
                               .Select(k => k.Proxy).First()
                               .Add(adapter);
        }
        Store();
        return _kartenterminalListe;
    }

    /// <summary>
    /// Adapter des Kartenterminals über IP wechseln 
    /// </summary>
    /// <param name="adapter"></param>
    /// <param name="adapterip"></param>
    /// <returns></returns>
    public static List<ProxyUsbCt> ChangeAdapter(String adapter, String adapterip)
    {
        foreach (var ct in _kartenterminalListe)
        {
            // Rewrites the IP on every terminal that uses this adapter, not just one.
            foreach (var proxy in ct.Proxy?.Where(p => p.adapter == adapter).ToList() ?? new List<ProxyKon>())
            {
                proxy.adapterIpAddress = adapterip;
            }
        }

        Store();
        return _kartenterminalListe;
    }



    /// <summary>
    /// Letzten Adapter des Kartenterminals im Eintrag entfernen
    /// </summary>
    /// <param name="deviceName"></param>
    /// <returns></returns>
    public static List<ProxyUsbCt> RemoveLastAdapter(String deviceName)
    {

        var kt = _kartenterminalListe.Where(k => k.Ct.deviceName == deviceName).First();
        if (kt.Proxy.Count > 0)
        {
            kt.Proxy.RemoveAt(kt.Proxy.Count - 1);
        }

        Store();
        return _kartenterminalListe;
    }

    /// <summary>
    /// KT SMTP Informationen Aktualisieren
    /// </summary>
    /// <param name="Ct">Dei Daten</param>
    /// <returns></returns>
    public static List<ProxyUsbCt> ChangeCt(CTAPIDeviceStatus Ct)
    {
        // Replaces only the first entry with this name. With no match nothing changes, but the
        // file is still written.
        _kartenterminalListe.Where(k => k.Ct.deviceName == Ct.deviceName)
                            .Select(k => k.Ct = Ct)
                            .FirstOrDefault();
        Store();
        return _kartenterminalListe;
    }
    /// <summary>
    /// Gibt den neuesten Eintrag an der Schnittstelle am Mobilen Kartenterminal zurück
    /// </summary>
    /// <returns></returns>
    public static ProxyUsbCt? GetNewest()
    {
        // In memory the order is insertion order, but Store saves sorted by device name. After a
        // reload this gives the entry with the greatest name.
        return _kartenterminalListe.LastOrDefault();

    }
    /// <summary>
    /// Gibt das Kartenterminal im Listeneintrag
    /// zurück
    /// </summary>
    /// <param name="sicctName"></param>
    /// <returns></returns>
    public static ProxyUsbCt? Get(String? sicctName)
    {
        return _kartenterminalListe.Where(k => k.Ct.deviceName == sicctName).FirstOrDefault();
    }
    /// <summary>
    /// Gibt das Kartenterminal im Listeneintrag über die IP Adrese zurück
    /// </summary>
    /// <param name="Ip"></param>
    /// <returns></returns>
    public static ProxyUsbCt? Get((String adapter, IPAddress ipAdapter, IPAddress ktIp, String configUrl) Ip)
    {
        // Matches the adapter name and the adapter IP as text from IPAddress.ToString, so the
        // stored string must use the same form. ktIp and configUrl play no part.
        return _kartenterminalListe.Where(c => c.Ncm.adapter == Ip.adapter)
                                   .Where(c => c.Ncm.adapterIpAddress == Ip.ipAdapter.ToString())
                                   .FirstOrDefault();
    }

    /// <summary>
    /// Prüft ob die KT Informationen in der Datei vorhanden sind.
    /// </summary>
    /// <param name="sicctName"></param>
    /// <returns></returns>
    public static Boolean IsIn(String? sicctName)
    {
        return _kartenterminalListe
            .Where(c => c.Ct.deviceName == sicctName).Any();
    }

    /// <summary>
    /// Prüfk ob eine Information zur Schnittstelle an der gewünschten IP Adresse existiert.
    /// </summary>
    /// <param name="Ip"></param>
    /// <returns></returns>
    public static Boolean IsIn((String adapter, IPAddress ipAdapter, String configUrl) Ip)
    {
        // Same adapter-and-IP match as Get; configUrl plays no part.
        return _kartenterminalListe.Where(c => c.Ncm.adapter == Ip.adapter)
                                   .Where(c => c.Ncm.adapterIpAddress == Ip.ipAdapter.ToString())
                                   .Any();
    }
    /// <summary>
    /// Fügt den Eintrag zum Karteneterminal in der Liste hinzu.
    /// </summary>
    /// <param name="Ct"></param>
    public static void Add(ProxyUsbCt Ct)
    {
        // A device name already present is ignored, and the file is not written.
        if (!_kartenterminalListe.Select(l => l.Ct.deviceName).Contains(Ct.Ct.deviceName))
        {
            _kartenterminalListe.Add(Ct);
            Store();
        }
    }
    

    /// <summary>
    /// Setzt das Status auf verbunden
    /// </summary>
    /// <param name="deviceName"></param>
    public static void ConnectNcm(String deviceName)
    {
        // Only the first matching entry changes, and the state is not saved. Fetch resets it to
        // false on load anyway.
        _kartenterminalListe.Where(k => k.Ct.deviceName == deviceName)
                            .Select(k => k.Ncm.connected = true)
                            .FirstOrDefault();

    }

    /// <summary>
    /// Setzt das Status auf getrennt
    /// </summary>
    /// <param name="deviceName"></param>
    public static void DisconnectNcm(String deviceName)
    {
        _kartenterminalListe.Where(k => k.Ct.deviceName == deviceName)
                            .Select(k => k.Ncm.connected = false)
                            .FirstOrDefault();

    }

    /// <summary>
    /// Proxy Verbindung aktivieren
    /// </summary>
    /// <param name="ktIpAddress"></param>
    /// <param name="konIpAddress"></param>
    /// <param name="adapterIp"></param>
    /// <param name="tunnel"></param>
    /// <param name="tunnel443"></param>
    public static void ConnectKon(String ktIpAddress, String konIpAddress, String adapterIp, Boolean? tunnel = null, Boolean? tunnel443 = null)
    {

        // Throws InvalidOperationException if no terminal has this IP, or if its first match has
        // no adapter with this IP.
        var proxy = _kartenterminalListe.Where(k => k.Ct.ipAddress == ktIpAddress)
                                   .Select(p => p.Proxy.Where(a => a.adapterIpAddress == adapterIp).First())
                                   .First();
        // A null flag leaves the stored value unchanged.
        if (tunnel.HasValue)
            proxy.tunnel = (Boolean)tunnel;
        if (tunnel443.HasValue)
            proxy.tunnel443 = (Boolean)tunnel443;
        // The first connector address sticks. Later calls do not overwrite a non-empty one.
        proxy.konIpAddress = (String.IsNullOrEmpty(proxy.konIpAddress))
                           ? konIpAddress
                           : proxy.konIpAddress;
        Store();
    }

    /// <summary>
    /// Adapter aktivieren um Kommunikation vom Kartenterminal zu empfangen
    /// </summary>
    /// <param name="deviceName"></param>
    /// <param name="adapter"></param>
    public static void ActivateKon(String deviceName, String adapter)
    {

        // Null only when no entry has this device name. A matching entry without this adapter
        // throws InvalidOperationException from the inner First.
        ProxyKon? proxy = _kartenterminalListe.Where(k => k.Ct.deviceName == deviceName)
                                        .Select(p => p.Proxy
                                                      .Where(a => a.adapter == adapter)
                                                      .First())
                                        .FirstOrDefault();
        if (proxy != null)
        {
            proxy.activated = true;
        }
        // Writes the file even when nothing changed.
        Store();
    }

    /// <summary>
    /// Adapter deaktivieren um Kommunikation am Kartenterminal zu unterbinden
    /// </summary>
    /// <param name="deviceName"></param>
    /// <param name="adapter"></param>
    public static void DeactivateKon(String deviceName, String adapter)
    {

        ProxyKon? proxy = _kartenterminalListe.Where(k => k.Ct.deviceName == deviceName)
                                           .Select(p => p.Proxy
                                                         .Where(a => a.adapter == adapter)
                                                         .First())
                                           .FirstOrDefault();

        if (proxy != null)
        {
            proxy.activated = false;
        }
        Store();
    }



    /// <summary>
    /// Setzt den Status aller Anschlüsse auf getrennt
    /// </summary>
    public static void DisconnectAllNcm()
    {
        // Changes memory only; no Store follows.
        foreach (var ct in _kartenterminalListe)
        {
            ct.Ncm.connected = false;
        }
    }

    /// <summary>
    /// Setzt den Status aller Anschlüsse auf verbunden
    /// </summary>
    public static void ConnectAllNcm()
    {
        foreach (var ct in _kartenterminalListe)
        {
            ct.Ncm.connected = true;
        }
    }
    /// <summary>
    /// Setzt den Status aller Pröxy Verbindungen auf getrennt
    /// und deaktivert das Lauchen des Proxytunnels am Mobile Control
    /// </summary>
    public static void DisconnectAllKon()
    {
        // Changes memory only; no Store follows.
        foreach (var ct in _kartenterminalListe)
        {
            foreach (var proxy in ct.Proxy)
            {
                proxy.tunnel = false;
                proxy.tunnel443 = false;
            }
        }
    }
    /// <summary>
    /// Setzt den Status für den gegebenen Anschluss auf getrennt
    /// </summary>
    /// <param name="Ip"></param>
    public static void DisconnectNcm((String adapter, IPAddress ipAdapter, IPAddress ktIp, String configUrl) Ip)
    {
        // Same adapter-and-IP match as Get. Without Store the change stays in memory.
        var existingCt = _kartenterminalListe.Where(c => c.Ncm.adapter == Ip.adapter)
                                    .Where(c => c.Ncm.adapterIpAddress == Ip.ipAdapter.ToString())
                                    .FirstOrDefault();

        if (existingCt != null)
        {
            existingCt.Ncm.connected = false;
        }
    }

    /// <summary>
    /// Löschen des Listenintrags
    /// </summary>
    /// <param name="Ct"></param>
    public static void Remove(ProxyUsbCt Ct)
    {
        // Removes by reference, so the argument must be the instance held in this list, not an
        // equal copy.
        _kartenterminalListe.Remove(Ct);
        Store();
    }
    /// <summary>
    /// Löschung der gesamten Liste
    /// </summary>
    public static void Remove()
    {
        // Clears in place, so lists obtained from Get see the empty list too.
        _kartenterminalListe.Clear();
        Store();
    }
    /// <summary>
    /// Default Proxy Reset
    /// </summary>
    public static void ResetDefaultProxy()
    {
        _defaultproxies = new List<ProxyKon>();
        StoreDefaultProxies();
    }
    /// <summary>
    /// Default Proxy Hinzufuegen
    /// </summary>
    /// <param name="proxy"></param>
    public static void AddDefaultProxy(ProxyKon proxy)
    {
        // Kept in memory until StoreDefaultProxies is called.
        _defaultproxies.Add(proxy);
    }

    /// <summary>
    /// Datei mit den Default Proxies schreiben
    /// </summary>
    public static void StoreDefaultProxies()
    {
        try
        {
            var path = environment.getStdDirectory();

            var fileName = Path.Combine(path, _configFileProxy);

            // Saved sorted by adapter, which sets the order GetNextDefaultProxy scans after a
            // reload.
            String jsonString = JsonSerializer.Serialize(_defaultproxies.OrderBy(p => p.adapter).ToList());

            using FileStream fs = File.Create(fileName);

            // GetBytes never emits the byte order mark, so the file gets none despite the true
            // flag. File.Create above truncates the old contents.
            byte[] info = new UTF8Encoding(true).GetBytes(jsonString);
            fs.Write(info, 0, info.Length);
            fs.Close();
        }
        catch (Exception ex)
        {
            Log.Error("Card Terminal List", $"Store default proxy list failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Datei mit den Daten der Kartenterminals schreiben
    /// </summary>
    public static void Store()
    {
        // Any failure is logged, not thrown. Memory keeps the change, the file does not.
        try
        {
            var path = environment.getStdDirectory();

            var fileName = Path.Combine(path, _configFile);

            String jsonString = JsonSerializer.Serialize(_kartenterminalListe.OrderBy(k => k.Ct.deviceName).ToList());

            using FileStream fs = File.Create(fileName);

            byte[] info = new UTF8Encoding(true).GetBytes(jsonString);
            fs.Write(info, 0, info.Length);
            fs.Close();
        }
        catch (Exception ex)
        {
            Log.Error("Card Terminal List", $"Store card terminal list failed: {ex.Message}");
        }
    }
    /// <summary>
    /// Nächsten freien Proxy
    /// liefern
    /// </summary>
    /// <returns></returns>
    public static ProxyKon GetNextDefaultProxy()
    {
        // With no free default adapter, the caller gets this ProxyKon with its default values.
        var defaultProxy = new ProxyKon();
        if (_defaultproxies.Count() > 0)
        {
            foreach (var dproxy in _defaultproxies)
            {
                // One entry per terminal, true when that terminal already uses this default
                // adapter. The first adapter used by none is handed out.
                var inUse = _kartenterminalListe.Select(k => k.Proxy != null && k.Proxy.Where(p => p.adapter == dproxy.adapter).Any()).ToList();
                if (!inUse.Contains(true))
                {
                    defaultProxy.adapter = dproxy.adapter;
                    defaultProxy.adapterDescription = dproxy.adapterDescription;
                    defaultProxy.adapterPort = dproxy.adapterPort;
                    defaultProxy.adapterIpAddress = dproxy.adapterIpAddress;
                    defaultProxy.konIpAddress = dproxy.konIpAddress;
                    // Tunnel flags are not copied, and the copy is returned already activated.
                    defaultProxy.activated = true;
                    break;
                }
            }
        }
        return defaultProxy;
    }

    /// <summary>
    /// Lesen der aktuellen default Prox liste vom BRIRENEX.UsbProxy.exe Zwischenablage
    /// </summary>
    /// <returns></returns>
    public static List<ProxyKon> FetchProxy()
    {

        try
        {
            var path = environment.getStdDirectory();

            var fileName = Path.Combine(path, _configFileProxy);

            Log.Info("Card Terminal List", $"Fetch current default proxy list from {fileName}");

            // Starts empty, so a missing file, a null document or a read or parse error leaves an
            // empty list.
            _defaultproxies = new List<ProxyKon>();
            if (File.Exists(fileName))
            {
                String jsonString = File.ReadAllText(fileName);
                _defaultproxies = JsonSerializer.Deserialize<List<ProxyKon>>(jsonString) ?? new List<ProxyKon>();
            }

        }
        catch (Exception ex)
        {
            Log.Error("Card Terminal List", $"Fetch default proxy list failed: {ex.Message}");
        }
        return _defaultproxies;

    }

    /// <summary>
    /// Lesen der aktuellen Kartenterminal Liste 
    /// vom BRIRENEX.UsbProxy.exe Zwischenablage
    /// </summary>
    /// <returns></returns>
    public static List<ProxyUsbCt> Fetch()
    {

        try
        {
            var path = environment.getStdDirectory();

            var fileName = Path.Combine(path, _configFile);

            Log.Info("Card Terminal List", $"Fetch current card terminal list from {fileName}");

            _kartenterminalListe = new List<ProxyUsbCt>();
            if (File.Exists(fileName))
            {
                String jsonString = File.ReadAllText(fileName);
                _kartenterminalListe = JsonSerializer.Deserialize<List<ProxyUsbCt>>(jsonString) ?? new List<ProxyUsbCt>();

                // Connection and tunnel state are runtime-only. Every load starts all terminals
                // disconnected with tunnels off, whatever was saved.
                foreach (var ct in _kartenterminalListe)
                {
                    ct.Ncm.connected = false;
                    // Proxy is null when the saved entry lacks that property or holds null.
                    if (ct.Proxy != null)
                    {
                        foreach (var proxy in ct.Proxy)
                        {
                            proxy.tunnel = false;
                            proxy.tunnel443 = false;
                        }
                    }
                }
            }


        }
        catch (Exception ex)
        {
            Log.Error("Card Terminal List", $"Fetch card terminal list failed: {ex.Message}");
        }
        return _kartenterminalListe;

    }
    
}
