using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

public static class NcmIpScanner
{
    public static HashSet<(string Name, IPAddress Ip, IPAddress BroadcastAddress, string Description)> GetActiveNcmAdapterIps()
    {
        // A set of value tuples, so a name, address, broadcast and description reported twice is
        // stored once.
        var result = new HashSet<(string Name, IPAddress Ip, IPAddress BroadcastAddress, string Description)>();

        var candidateInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                       && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        foreach (var nic in candidateInterfaces)
        {
            IPInterfaceProperties ipProps = nic.GetIPProperties();

            foreach (UnicastIPAddressInformation ipInfo in ipProps.UnicastAddresses)
            {
                if (ipInfo.Address.AddressFamily == AddressFamily.InterNetwork &&
                    ipInfo.Address.GetAddressBytes()[0] == 169 &&
                    ipInfo.Address.GetAddressBytes()[1] == 254)
                {
                    var ip = ipInfo.Address;
                    var mask = ipInfo.IPv4Mask;
                    if (mask != null)
                    {
                        var broadcast = CalculateBroadcastAddress(ip, mask);
                        result.Add((nic.Name, ip, broadcast, nic.Description));
                    }
                }
            }
        }

        return result;
    }

    private static IPAddress CalculateBroadcastAddress(IPAddress address, IPAddress mask)
    {
        var addressBytes = address.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        var broadcastBytes = new byte[4];

        for (int i = 0; i < 4; i++)
        {
            broadcastBytes[i] = (byte)(addressBytes[i] | ~maskBytes[i]);
        }

        return new IPAddress(broadcastBytes);
    }

}
