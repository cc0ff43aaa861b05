namespace UsbProxy;

/// <summary>
/// Proxy connection of a card terminal: the adapter it is offered on, the allowed connector
/// address, activation and the state of its tunnels.
/// </summary>
public class ProxyKon
{
    public string? adapter { get; set; }
    public string? adapterDescription { get; set; }
    public string? adapterIpAddress { get; set; }
    public string? konIpAddress { get; set; }
    public int adapterPort { get; set; }
    public bool activated { get; set; }
    public bool tunnel { get; set; }
    public bool tunnel443 { get; set; }
}
