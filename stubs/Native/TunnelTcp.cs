// Part of the stand-ins for the product's native libraries, shared with stubs/Gateway: the
// packets of a gateway tunnel on its TLS stream, and TCP connections carried as IPv4 packets inside
// it, as the local proxy (SdpProxyWrapper) and the gateway exchange them. The tunnel neither loses
// nor reorders packets, so a TCP end needs no retransmission or reordering: it numbers what it
// sends, acknowledges what it receives in order, and opens and closes with SYN and FIN as TCP does.
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Evsatix.Stubs.Tunnel;

internal static class TunnelStream
{
    private const byte ControlPacketType = 0xFA;
    private const int ControlHeaderSize = 4;
    private const int Ip6HeaderSize = 40;

    /// <summary>
    /// The next packet on the tunnel's stream; null at its end or at a packet of no known kind.
    /// Packets delimit themselves: a control packet (0xFA) is its 4-byte header plus the header's
    /// big-endian length, an IP packet as long as its IPv4 total length or IPv6 header and payload.
    /// </summary>
    public static byte[]? ReadPacket(Stream stream)
    {
        var start = new byte[ControlHeaderSize + 2];
        if (!ReadExactly(stream, start, 0, ControlHeaderSize))
        {
            return null;
        }

        int length;
        if (start[0] == ControlPacketType)
        {
            length = ControlHeaderSize + (start[2] << 8 | start[3]);
        }
        else if (start[0] >> 4 == 4)
        {
            length = start[2] << 8 | start[3];
        }
        else if (start[0] >> 4 == 6 && ReadExactly(stream, start, ControlHeaderSize, 2))
        {
            length = Ip6HeaderSize + (start[4] << 8 | start[5]);
        }
        else
        {
            return null;
        }

        var read = start[0] >> 4 == 6 ? start.Length : ControlHeaderSize;
        if (length < read)
        {
            return null;
        }

        var packet = new byte[length];
        Array.Copy(start, packet, read);
        return ReadExactly(stream, packet, read, length - read) ? packet : null;
    }

    /// <summary>
    /// Whether the certificate chains to the CA, trusting nothing else.
    /// </summary>
    public static bool IssuedBy(X509Certificate certificate, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(new X509Certificate2(certificate));
    }

    private static bool ReadExactly(Stream stream, byte[] buffer, int offset, int count)
    {
        return stream.ReadAtLeast(buffer.AsSpan(offset, count), count, false) == count;
    }
}

/// <summary>
/// One TCP segment in an IPv4 packet.
/// </summary>
internal sealed record TcpSegment(IPAddress Source, ushort SourcePort, IPAddress Destination, ushort DestinationPort,
    uint Sequence, uint Acknowledgement, byte Flags, byte[] Data)
{
    public const byte Fin = 0x01;
    public const byte Syn = 0x02;
    public const byte Rst = 0x04;
    public const byte Psh = 0x08;
    public const byte Ack = 0x10;

    private const int IpHeaderSize = 20;
    private const int TcpHeaderSize = 20;
    private const byte TcpProtocol = 6;
    private static int _lastId;

    public bool Has(byte flag) => (Flags & flag) != 0;

    public byte[] ToPacket()
    {
        var packet = new byte[IpHeaderSize + TcpHeaderSize + Data.Length];
        var ip = packet.AsSpan(0, IpHeaderSize);
        ip[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(ip[2..], (ushort)packet.Length);
        BinaryPrimitives.WriteUInt16BigEndian(ip[4..], (ushort)Interlocked.Increment(ref _lastId));
        BinaryPrimitives.WriteUInt16BigEndian(ip[6..], 0x4000);
        ip[8] = 64;
        ip[9] = TcpProtocol;
        Source.GetAddressBytes().CopyTo(ip[12..]);
        Destination.GetAddressBytes().CopyTo(ip[16..]);
        BinaryPrimitives.WriteUInt16BigEndian(ip[10..], Checksum(ip, 0));

        var tcp = packet.AsSpan(IpHeaderSize);
        BinaryPrimitives.WriteUInt16BigEndian(tcp, SourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(tcp[2..], DestinationPort);
        BinaryPrimitives.WriteUInt32BigEndian(tcp[4..], Sequence);
        BinaryPrimitives.WriteUInt32BigEndian(tcp[8..], Acknowledgement);
        tcp[12] = TcpHeaderSize / 4 << 4;
        tcp[13] = Flags;
        BinaryPrimitives.WriteUInt16BigEndian(tcp[14..], ushort.MaxValue);
        Data.CopyTo(tcp[TcpHeaderSize..]);
        BinaryPrimitives.WriteUInt16BigEndian(tcp[16..], Checksum(tcp, PseudoHeaderSum(ip, tcp.Length)));
        return packet;
    }

    /// <summary>
    /// The TCP segment an IPv4 packet carries; null for anything else or a damaged packet.
    /// </summary>
    public static TcpSegment? Parse(byte[] packet)
    {
        if (packet.Length < IpHeaderSize + TcpHeaderSize || packet[0] >> 4 != 4 || packet[9] != TcpProtocol)
        {
            return null;
        }

        var ipHeader = (packet[0] & 0x0F) * 4;
        var total = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2));
        if (total > packet.Length || ipHeader + TcpHeaderSize > total)
        {
            return null;
        }

        var tcp = packet.AsSpan(ipHeader, total - ipHeader);
        if (Checksum(tcp, PseudoHeaderSum(packet.AsSpan(0, ipHeader), tcp.Length)) != 0)
        {
            return null;
        }

        var dataOffset = (tcp[12] >> 4) * 4;
        return new TcpSegment(new IPAddress(packet.AsSpan(12, 4)), BinaryPrimitives.ReadUInt16BigEndian(tcp),
            new IPAddress(packet.AsSpan(16, 4)), BinaryPrimitives.ReadUInt16BigEndian(tcp[2..]),
            BinaryPrimitives.ReadUInt32BigEndian(tcp[4..]), BinaryPrimitives.ReadUInt32BigEndian(tcp[8..]), tcp[13],
            tcp[dataOffset..].ToArray());
    }

    private static uint PseudoHeaderSum(ReadOnlySpan<byte> ip, int tcpLength)
    {
        uint sum = 0;
        for (var i = 12; i < 20; i += 2)
        {
            sum += BinaryPrimitives.ReadUInt16BigEndian(ip[i..]);
        }

        return sum + TcpProtocol + (uint)tcpLength;
    }

    /// <summary>
    /// The Internet checksum of the data added to a partial sum; 0 over data holding its checksum.
    /// </summary>
    private static ushort Checksum(ReadOnlySpan<byte> data, uint sum)
    {
        for (var i = 0; i + 1 < data.Length; i += 2)
        {
            sum += BinaryPrimitives.ReadUInt16BigEndian(data[i..]);
        }

        if (data.Length % 2 == 1)
        {
            sum += (uint)data[^1] << 8;
        }

        while (sum >> 16 != 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        return (ushort)~sum;
    }
}

/// <summary>
/// One end of a TCP connection over the tunnel. Received bytes go to OnData in order; null there
/// means the other end closed (FIN) or reset the connection.
/// </summary>
internal sealed class TunnelTcpConnection
{
    private const int MaxSegmentData = 1360;

    private readonly object _lock = new();
    private readonly Action<byte[]> _send;
    private readonly TaskCompletionSource<bool> _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private uint _sequence = (uint)Random.Shared.Next();
    private uint _acknowledgement;
    private bool _ended;

    public TunnelTcpConnection(IPAddress local, ushort localPort, IPAddress remote, ushort remotePort, Action<byte[]> send)
    {
        Local = local;
        LocalPort = localPort;
        Remote = remote;
        RemotePort = remotePort;
        _send = send;
    }

    public IPAddress Local { get; }
    public ushort LocalPort { get; }
    public IPAddress Remote { get; }
    public ushort RemotePort { get; }

    public Action<byte[]?>? OnData { get; set; }

    /// <summary>
    /// True once the connection is open, false when the other end refused it.
    /// </summary>
    public Task<bool> Connected => _connected.Task;

    /// <summary>
    /// Opens the connection (SYN).
    /// </summary>
    public void Connect()
    {
        Segment(TcpSegment.Syn, []);
        _sequence++;
    }

    /// <summary>
    /// Accepts the other end's SYN (SYN-ACK).
    /// </summary>
    public void Accept(TcpSegment syn)
    {
        _acknowledgement = syn.Sequence + 1;
        Segment(TcpSegment.Syn | TcpSegment.Ack, []);
        _sequence++;
        _connected.TrySetResult(true);
    }

    /// <summary>
    /// Refuses the other end's SYN (RST).
    /// </summary>
    public void Refuse(TcpSegment syn)
    {
        _acknowledgement = syn.Sequence + 1;
        Segment(TcpSegment.Rst | TcpSegment.Ack, []);
        _ended = true;
    }

    public void Send(ReadOnlySpan<byte> data)
    {
        for (var offset = 0; offset < data.Length; offset += MaxSegmentData)
        {
            var part = data.Slice(offset, Math.Min(MaxSegmentData, data.Length - offset)).ToArray();
            lock (_lock)
            {
                Segment(TcpSegment.Ack | TcpSegment.Psh, part);
                _sequence += (uint)part.Length;
            }
        }
    }

    /// <summary>
    /// Ends this end's sending (FIN).
    /// </summary>
    public void Close()
    {
        lock (_lock)
        {
            if (_ended)
            {
                return;
            }

            _ended = true;
            Segment(TcpSegment.Fin | TcpSegment.Ack, []);
            _sequence++;
        }
    }

    public void Receive(TcpSegment segment)
    {
        if (segment.Has(TcpSegment.Rst))
        {
            _connected.TrySetResult(false);
            OnData?.Invoke(null);
            return;
        }

        if (segment.Has(TcpSegment.Syn) && segment.Has(TcpSegment.Ack))
        {
            lock (_lock)
            {
                _acknowledgement = segment.Sequence + 1;
                Segment(TcpSegment.Ack, []);
            }

            _connected.TrySetResult(true);
            return;
        }

        if (segment.Data.Length > 0 && segment.Sequence == _acknowledgement)
        {
            lock (_lock)
            {
                _acknowledgement += (uint)segment.Data.Length;
                Segment(TcpSegment.Ack, []);
            }

            OnData?.Invoke(segment.Data);
        }

        if (segment.Has(TcpSegment.Fin))
        {
            lock (_lock)
            {
                _acknowledgement++;
                Segment(TcpSegment.Ack, []);
            }

            OnData?.Invoke(null);
        }
    }

    private void Segment(byte flags, byte[] data)
    {
        _send(new TcpSegment(Local, LocalPort, Remote, RemotePort, _sequence, _acknowledgement, flags, data).ToPacket());
    }
}
