using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace UsbProxy;

public static class NetworkAdapter
{
    /// <summary>
    /// Up, non-loopback adapters with their first IPv4 address. names, when given, keeps only
    /// adapters with those names; excludedIps drops adapters with one of those addresses.
    /// </summary>
    public static List<(string Adapter, string Description, IPAddress IPAddress)> GetActiveAdapters(IEnumerable<string>? names, IEnumerable<string>? excludedIps)
    {
        var result = new List<(string Adapter, string Description, IPAddress IPAddress)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up
                              && n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            if (names != null && !names.Contains(nic.Name))
                continue;
            var ip = nic.GetIPProperties().UnicastAddresses
                        .Select(u => u.Address)
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ip == null || (excludedIps != null && excludedIps.Contains(ip.ToString())))
                continue;
            result.Add((nic.Name, nic.Description, ip));
        }
        return result;
    }
}
