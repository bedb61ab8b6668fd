// Part of the stand-in gateway (stubs/Gateway): the gateway's control packets as the proxy client's
// VpnProxySite reads and writes them: [0xFA][subtype][payload length, big-endian u16][payload].
namespace Evsatix.Stubs.Gateway;

public static class ControlPacket
{
    public const byte Type = 0xFA;
    public const byte Ready = 0x00;
    public const byte Ping = 0x02;
    public const byte Pong = 0x03;
    public const byte Routes = 0x05;
    public const byte JsonRpc = 0x07;
    public const byte Fragment = 0x08;
    public const byte AppHealth = 0x09;
    public const byte ExcludedRoutes = 0x0A;

    public const byte Uncompressed = 0x00;
    public const byte Zlib = 0x02;

    public const int HeaderSize = 4;

    public static byte[] Make(byte subtype, ReadOnlySpan<byte> payload)
    {
        var packet = new byte[HeaderSize + payload.Length];
        packet[0] = Type;
        packet[1] = subtype;
        packet[2] = (byte)(payload.Length >> 8);
        packet[3] = (byte)payload.Length;
        payload.CopyTo(packet.AsSpan(HeaderSize));
        return packet;
    }

    /// <summary>
    /// ROUTES or EXCLUDED_ROUTES payload: no compression, then per route the family (4 or 6),
    /// the prefix length and the address bytes.
    /// </summary>
    public static byte[] RoutesPayload(IEnumerable<string> routes)
    {
        var payload = new List<byte> { Uncompressed };
        foreach (var route in routes)
        {
            var parts = route.Split('/');
            var address = System.Net.IPAddress.Parse(parts[0]).GetAddressBytes();
            payload.Add((byte)(address.Length == 4 ? 4 : 6));
            payload.Add(byte.Parse(parts[1]));
            payload.AddRange(address);
        }

        return payload.ToArray();
    }

    /// <summary>
    /// APP_HEALTH payload: one reserved byte, then the application total and the unhealthy count.
    /// </summary>
    public static byte[] AppHealthPayload(uint total, uint unhealthy)
    {
        var payload = new byte[9];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(1), total);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(5), unhealthy);
        return payload;
    }
}
