namespace UsbProxy;

/// <summary>
/// NCM network adapter through which a card terminal is reached.
/// </summary>
public class NcmProperty
{
    public string? adapter { get; set; }
    public string? adapterDescription { get; set; }
    public string? adapterIpAddress { get; set; }
    public int adapterPort { get; set; }
    public bool connected { get; set; }
}
