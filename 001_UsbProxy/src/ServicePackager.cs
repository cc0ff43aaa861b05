/*
 * Builds, rewrites and parses a service announcement. Its fields are TLVs with a one-byte tag and
 * a one-byte length, placed under a root tag that carries a one-byte payload length.
 * PackageService produces either the short 0xA0 form (version, IPv4 address, port) or the 0xA1
 * form, which adds a MAC address, a SICCT terminal name and a fixed 0xA3 block. ChangeService
 * patches address and port in a copy of an existing packet, and AnalyzeServicePackage reads the
 * fields back. Both walk packets with EnumerateTopLevelTlvs, so no field or payload can exceed 255
 * bytes.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Fields stay null, or 0 for localPort, when the parsed packet lacks the matching TLV or has it
/// with an unexpected length. MAC and terminal name are only filled for 0xA1 packets.
/// </summary>
public class CardterminalServiceResponse
{
    public string? protocolVersion { get; set; }
    public string? ipAddress { get; set; }
    public int localPort { get; set; }

    public string? macAddress { get; set; }
    public string? sicctTerminalname { get; set; }
}
public static class ServicePackager
{
    public static byte[] PackageService(IPAddress ownIPAddress, ushort ownPort = 4742)
    {
        byte[] ipBytes = GetIPv4Bytes(ownIPAddress);

        // Three TLVs of 2+2, 2+4 and 2+2 bytes make 14 payload bytes, so the packet is 16 bytes.
        // For port 4742 the port TLV is 0x82 0x02 0x12 0x86.
        List<byte> payload = new(capacity: 14);
        AddTlv(payload, 0x80, new byte[] { 0x01, 0x14 });
        AddTlv(payload, 0x81, ipBytes);
        AddTlv(payload, 0x82, ToBigEndianPort(ownPort));

        List<byte> response = new(capacity: payload.Count + 2)
        {
            0xa0,
            (byte)payload.Count
        };
        response.AddRange(payload);

        return response.ToArray();
    }

    public static byte[] PackageService(string sicctName, string macAddress, IPAddress ownIPAddress, ushort ownPort = 4742)
    {
        ArgumentNullException.ThrowIfNull(sicctName);
        ArgumentNullException.ThrowIfNull(macAddress);

        byte[] ipBytes = GetIPv4Bytes(ownIPAddress);
        // Colons and hyphens are stripped, so AA:BB:CC:DD:EE:FF and AA-BB-CC-DD-EE-FF both decode.
        // Other separators or non-hex characters make FromHexString throw FormatException.
        byte[] macBytes = Convert.FromHexString(macAddress.Replace(":", string.Empty).Replace("-", string.Empty));
        if (macBytes.Length != 6)
        {
            throw new ArgumentException("MAC address must be 6 bytes.", nameof(macAddress));
        }

        // Encoding.ASCII turns non-ASCII characters into '?'. The fixed TLVs take 29 bytes, so a
        // name of 227 to 255 bytes passes this check but still fails the payload check below.
        byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(sicctName);
        if (nameBytes.Length > byte.MaxValue)
        {
            throw new ArgumentException("SICCT terminal name exceeds 255 bytes.", nameof(sicctName));
        }

        List<byte> payload = new(capacity: 64);
        AddTlv(payload, 0x80, new byte[] { 0x01, 0x14 });
        AddTlv(payload, 0x81, ipBytes);
        AddTlv(payload, 0x83, macBytes);
        AddTlv(payload, 0x84, nameBytes);
        AddTlv(payload, 0x82, ToBigEndianPort(ownPort));
        AddTlv(payload, 0xA3, new byte[] { 0x8a, 0x01, 0x30 });

        if (payload.Count > byte.MaxValue)
        {
            throw new InvalidOperationException("Encoded SICCT message exceeds single-byte length.");
        }

        List<byte> response = new(capacity: payload.Count + 2)
        {
            0xa1,
            (byte)payload.Count
        };
        response.AddRange(payload);

        return response.ToArray();
    }

    public static byte[] ChangeService(byte[] service, IPAddress ownIPAddress, ushort ownPort = 4742)
    {
        ArgumentNullException.ThrowIfNull(service);

        byte[] ipBytes = GetIPv4Bytes(ownIPAddress);
        byte[] portBytes = ToBigEndianPort(ownPort);

        // Work on a copy so callers keep the original message unchanged.
        byte[] updated = (byte[])service.Clone();

        // Only a 4-byte 0x81 value and a 2-byte 0x82 value are overwritten, in place and at equal
        // lengths, so all declared lengths stay valid. Other TLVs are copied unchanged.
        foreach ((byte tag, int valueOffset, int length) in EnumerateTopLevelTlvs(updated))
        {
            if (tag == 0x81 && length == 4)
            {
                Buffer.BlockCopy(ipBytes, 0, updated, valueOffset, 4);
            }
            else if (tag == 0x82 && length == 2)
            {
                Buffer.BlockCopy(portBytes, 0, updated, valueOffset, 2);
            }
        }

        return updated;
    }

    public static CardterminalServiceResponse AnalyzeServicePackage(byte[] service)
    {
        ArgumentNullException.ThrowIfNull(service);

        if (service.Length < 2)
        {
            throw new ArgumentException("Service packet is too short.", nameof(service));
        }

        byte rootTag = service[0];
        if (rootTag != 0xA0 && rootTag != 0xA1)
        {
            throw new ArgumentException($"Unsupported root tag: 0x{rootTag:X2}", nameof(service));
        }

        CardterminalServiceResponse result = new();

        foreach ((byte tag, int valueOffset, int length) in EnumerateTopLevelTlvs(service))
        {
            switch (tag)
            {
                case 0x80 when length == 2:
                    result.protocolVersion = $"{service[valueOffset]}.{service[valueOffset + 1]}";
                    break;
                case 0x81 when length == 4:
                    result.ipAddress = $"{service[valueOffset]}.{service[valueOffset + 1]}.{service[valueOffset + 2]}.{service[valueOffset + 3]}";
                    break;
                case 0x82 when length == 2:
                    result.localPort = BinaryPrimitives.ReadUInt16BigEndian(service.AsSpan(valueOffset, 2));
                    break;
                case 0x83 when rootTag == 0xA1 && length == 6:
                    result.macAddress = BitConverter.ToString(service, valueOffset, 6).Replace('-', ':').ToUpperInvariant();
                    break;
                case 0x84 when rootTag == 0xA1:
                    result.sicctTerminalname = System.Text.Encoding.ASCII.GetString(service, valueOffset, length);
                    break;
            }
        }

        return result;
    }

    private static IEnumerable<(byte Tag, int ValueOffset, int Length)> EnumerateTopLevelTlvs(byte[] packet)
    {
        // The walk ends at whichever is shorter, the array or 2 plus the declared length, so bytes
        // after the declared payload are ignored. For a 16-byte packet starting 0xA0 0x0E, end is
        // 16. Callers must pass at least two bytes.
        int declaredPayloadLength = packet[1];
        int end = Math.Min(packet.Length, 2 + declaredPayloadLength);

        int offset = 2;
        while (offset + 2 <= end)
        {
            byte tag = packet[offset];
            int length = packet[offset + 1];
            int valueOffset = offset + 2;

            // A TLV whose value runs past end stops the walk, so truncated input yields only the
            // complete TLVs before it. Nested TLVs such as the 0xA3 block are not entered.
            if (valueOffset + length > end)
            {
                break;
            }

            yield return (tag, valueOffset, length);
            offset = valueOffset + length;
        }
    }

    private static void AddTlv(List<byte> buffer, byte tag, byte[] value)
    {
        buffer.Add(tag);
        buffer.Add((byte)value.Length);
        buffer.AddRange(value);
    }

    private static byte[] GetIPv4Bytes(IPAddress ipAddress)
    {
        ArgumentNullException.ThrowIfNull(ipAddress);

        if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("IPv4 address is required.", nameof(ipAddress));
        }

        return ipAddress.GetAddressBytes();
    }

    private static byte[] ToBigEndianPort(ushort port)
    {
        byte[] bytes = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, port);
        return bytes;
    }
}
