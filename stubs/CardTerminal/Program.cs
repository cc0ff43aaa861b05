// Stands in for a card terminal plugged in over USB (a device): it answers the UDP service
// discovery on port 4742 (0xA0 request, 0xA1 answer), echoes its SICCT TCP port 4742 and serves
// its status JSON at http://<ip>/devicestatus. Written from the callers' byte layout.
//
// Usage: CardTerminal --name ST-1506-LAB1 --mac 02:00:00:00:00:01 --ip 169.254.1.2
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

const int Port = 4742;

string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault()
                           ?? throw new ArgumentException($"{name} missing");

string name = Arg("--name");
byte[] mac = Convert.FromHexString(Arg("--mac").Replace(":", "").Replace("-", ""));
IPAddress ip = IPAddress.Parse(Arg("--ip"));
string macText = BitConverter.ToString(mac).Replace('-', ':');
// The interface that holds the terminal's address.
string activeInterface = NetworkInterface.GetAllNetworkInterfaces()
    .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(ip)))?.Name ?? "";
string expires = DateTime.Today.AddYears(5).ToString("yyyyMMdd");

object sicctLock = new();
int openConnections = 0;
string clientIp = "", lastPeerIp = "";

var udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port));
var tcp = new TcpListener(IPAddress.Any, Port);
tcp.Start();
var http = new HttpListener();
http.Prefixes.Add("http://+:80/");
http.Start();
Console.WriteLine($"{name} ({macText}) at {ip} on {activeInterface}: UDP/TCP {Port}, HTTP 80");

await Task.WhenAll(AnswerDiscovery(), EchoSicct(), ServeStatus());

// An 0xA0 request carries the asker's IPv4 (0x81) and port (0x82); the 0xA1 answer goes there.
async Task AnswerDiscovery()
{
    while (true)
    {
        var received = await udp.ReceiveAsync();
        byte[] p = received.Buffer;
        if (p.Length < 2 || p[0] != 0xA0)
            continue;
        byte[]? askIp = null, askPort = null;
        int end = Math.Min(p.Length, 2 + p[1]);
        for (int i = 2; i + 2 <= end && i + 2 + p[i + 1] <= end; i += 2 + p[i + 1])
        {
            if (p[i] == 0x81 && p[i + 1] == 4)
                askIp = p[(i + 2)..(i + 6)];
            else if (p[i] == 0x82 && p[i + 1] == 2)
                askPort = p[(i + 2)..(i + 4)];
        }
        if (askIp == null || askPort == null)
            continue;

        var payload = new List<byte>();
        void Tlv(byte tag, byte[] value) { payload.Add(tag); payload.Add((byte)value.Length); payload.AddRange(value); }
        Tlv(0x80, new byte[] { 0x01, 0x14 });
        Tlv(0x81, ip.GetAddressBytes());
        Tlv(0x83, mac);
        Tlv(0x84, System.Text.Encoding.ASCII.GetBytes(name));
        Tlv(0x82, new byte[] { Port >> 8, Port & 0xFF });
        Tlv(0xA3, new byte[] { 0x8a, 0x01, 0x30 });
        byte[] answer = new byte[] { 0xA1, (byte)payload.Count }.Concat(payload).ToArray();
        var to = new IPEndPoint(new IPAddress(askIp), askPort[0] << 8 | askPort[1]);
        await udp.SendAsync(answer, to);
    }
}

async Task EchoSicct()
{
    while (true)
    {
        var client = await tcp.AcceptTcpClientAsync();
        // Each accepted connection copies every byte it receives straight back to the sender until
        // the peer closes, whereas a real SICCT terminal answers each command with its own
        // response.
        _ = Task.Run(async () =>
        {
            string peer = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
            lock (sicctLock) { openConnections++; clientIp = lastPeerIp = peer; }
            try
            {
                using (client)
                    await client.GetStream().CopyToAsync(client.GetStream());
            }
            catch (IOException) { }
            finally
            {
                lock (sicctLock) { if (--openConnections == 0) clientIp = ""; }
            }
        });
    }
}

async Task ServeStatus()
{
    while (true)
    {
        var context = await http.GetContextAsync();
        using var response = context.Response;
        if (context.Request.HttpMethod != "GET" || context.Request.Url?.AbsolutePath != "/devicestatus")
        {
            response.StatusCode = 404;
            continue;
        }
        Dictionary<string, string> status;
        lock (sicctLock)
        {
            // The firmware and hardware versions, the VPN, WireGuard and personalization fields
            // are fixed strings, and both expiry dates are set once at startup to today plus five
            // years, whereas a real terminal reports its own values.
            status = new()
            {
                ["ipAddress"] = ip.ToString(),
                ["deviceName"] = name,
                ["macAddress"] = macText,
                ["deviceSerialNumber"] = Convert.ToHexString(mac),
                ["fwVersion"] = "1.20",
                ["hwVersion"] = "1",
                ["activeInterface"] = activeInterface,
                ["sicctConnectionStatus"] = openConnections > 0 ? "connected" : "disconnected",
                ["sicctClientIp"] = clientIp,
                ["lastSicctPeerIp"] = lastPeerIp,
                ["sicctPeerConnected"] = openConnections > 0 ? "true" : "false",
                ["vpnStatus"] = "inactive",
                ["wireguardStatus"] = "inactive",
                ["smcktPersonalization"] = "personalized",
                ["smcktExpirationDateAUT"] = expires,
                ["smcktExpirationDateAUT2"] = expires,
            };
        }
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(status);
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }
}
