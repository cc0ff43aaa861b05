namespace CtApi;

/// <summary>
/// Status of a card terminal as its status JSON gives it. error is null when the status was
/// fetched, and holds the reason otherwise.
/// </summary>
public class CTAPIDeviceStatus
{
    public string? ipAddress { get; set; }
    public string? deviceName { get; set; }
    public string? macAddress { get; set; }
    public string? deviceSerialNumber { get; set; }
    public string? fwVersion { get; set; }
    public string? hwVersion { get; set; }
    public string? activeInterface { get; set; }
    public string? sicctConnectionStatus { get; set; }
    public string? sicctClientIp { get; set; }
    public string? lastSicctPeerIp { get; set; }
    public string? sicctPeerConnected { get; set; }
    public string? vpnStatus { get; set; }
    public string? wireguardStatus { get; set; }
    public string? smcktPersonalization { get; set; }
    /// <summary>"yyyyMMdd"</summary>
    public string? smcktExpirationDateAUT { get; set; }
    /// <summary>"yyyyMMdd"</summary>
    public string? smcktExpirationDateAUT2 { get; set; }
    public string? error { get; set; }
    public int port { get; set; }
}
