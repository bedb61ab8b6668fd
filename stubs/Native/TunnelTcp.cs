// Part of the stand-ins for the product's native libraries, shared with stubs/Gateway: TCP
// connections carried as IPv4 packets inside a gateway tunnel, as the local proxy (SdpProxyWrapper)
// and the gateway exchange them. The tunnel is a TLS stream that neither loses nor reorders
// packets, so an end needs no retransmission or reordering: it numbers what it sends, acknowledges
// what it receives in order, and opens and closes with SYN and FIN as TCP does.
using System.Buffers.Binary;
using System.Net;

namespace Evsatix.Stubs.Tunnel;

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
