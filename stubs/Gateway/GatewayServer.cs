// Stand-in for an SDP gateway as the proxy client reaches it: a TLS server on 127.0.0.1 with a
// server certificate it issues from the controller's CA for its host name, requiring a client
// certificate issued by that CA. After the handshake it sends READY and the routes it was given,
// answers PING with PONG and each JSON-RPC request of the control channel (0x07, also when
// fragmented or zlib-packed) with ControlChannelAnswers; it can send ROUTES, APP_HEALTH and
// JSON-RPC messages of its own to every connected client. The TCP connections a client carries in
// IPv4 packets (TunnelTcp) it opens to their destination from this host, as the network behind
// the gateway.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Evsatix.Stubs.Tunnel;

namespace Evsatix.Stubs.Gateway;

public sealed class GatewayServer : IDisposable
{
    private readonly X509Certificate2 _ca;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;
    private readonly IReadOnlyList<string> _routes;
    private readonly Func<string, string?> _answer;
    private readonly ConcurrentDictionary<SslStream, TcpClient> _clients = new();
    private readonly CancellationTokenSource _stop = new();

    /// <param name="ca">The controller's CA with its private key.</param>
    /// <param name="hostName">The name the server certificate is issued for (also 127.0.0.1).</param>
    /// <param name="port">0 picks a free port.</param>
    /// <param name="routes">Routes ("10.1.0.0/16") sent after READY; none when empty.</param>
    public GatewayServer(X509Certificate2 ca, string hostName, int port, IReadOnlyList<string> routes,
        Func<string, string?>? answer = null)
    {
        _ca = ca;
        _routes = routes;
        _answer = answer ?? ControlChannelAnswers.Answer;
        _certificate = Issue(ca, hostName);
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Common names of the client certificates of the connected clients.
    /// </summary>
    public IReadOnlyList<string> Clients => _clients.Keys
        .Select(stream => stream.RemoteCertificate?.Subject ?? "").ToList();

    /// <summary>
    /// Each JSON-RPC message a client sent, in order.
    /// </summary>
    public ConcurrentQueue<string> Received { get; } = new();

    /// <summary>
    /// Each destination ("address:port") a client opened a connection to through the tunnel.
    /// </summary>
    public ConcurrentQueue<string> Carried { get; } = new();

    public Action<string>? Log { get; set; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public void SendRoutes(IEnumerable<string> routes, bool excluded = false) =>
        SendToAll(ControlPacket.Make(excluded ? ControlPacket.ExcludedRoutes : ControlPacket.Routes,
            ControlPacket.RoutesPayload(routes)));

    public void SendAppHealth(uint total, uint unhealthy) =>
        SendToAll(ControlPacket.Make(ControlPacket.AppHealth, ControlPacket.AppHealthPayload(total, unhealthy)));

    public void SendJsonRpc(string json) =>
        SendToAll(ControlPacket.Make(ControlPacket.JsonRpc, [ControlPacket.Uncompressed, .. Encoding.UTF8.GetBytes(json)]));

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        foreach (var (stream, client) in _clients)
        {
            stream.Dispose();
            client.Dispose();
        }

        _clients.Clear();
    }

    private void SendToAll(byte[] packet)
    {
        foreach (var stream in _clients.Keys)
        {
            Send(stream, packet);
        }
    }

    private static void Send(SslStream stream, byte[] packet)
    {
        try
        {
            lock (stream)
            {
                stream.Write(packet);
                stream.Flush();
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var stream = new SslStream(client.GetStream(), false, (_, certificate, _, _) =>
            certificate != null && TunnelStream.IssuedBy(certificate, _ca));
        try
        {
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                ClientCertificateRequired = true,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, _stop.Token);
        }
        catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException
                                      or OperationCanceledException)
        {
            Log?.Invoke("handshake failed: " + e.Message);
            stream.Dispose();
            client.Dispose();
            return;
        }

        _clients[stream] = client;
        Log?.Invoke($"client {stream.RemoteCertificate?.Subject} connected");
        Send(stream, ControlPacket.Make(ControlPacket.Ready, []));
        if (_routes.Count > 0)
        {
            Send(stream, ControlPacket.Make(ControlPacket.Routes, ControlPacket.RoutesPayload(_routes)));
        }

        var fragments = new MemoryStream();
        var connections = new ConcurrentDictionary<string, TunnelTcpConnection>();
        try
        {
            // Read on this thread until the client or Dispose closes the stream.
            while (TunnelStream.ReadPacket(stream) is { } packet)
            {
                if (packet[0] >> 4 == 4)
                {
                    Carry(stream, packet, connections);
                    continue;
                }

                if (packet[0] != ControlPacket.Type)
                {
                    continue;
                }

                var payload = packet[ControlPacket.HeaderSize..];
                switch (packet[1])
                {
                    case ControlPacket.Ping:
                        Send(stream, ControlPacket.Make(ControlPacket.Pong, payload));
                        break;
                    case ControlPacket.JsonRpc when payload.Length >= 2:
                        Handle(stream, payload[0], payload.AsSpan(1));
                        break;
                    case ControlPacket.Fragment when payload.Length > 6:
                        // [inner subtype][compression][bytes still to come, u32 BE][data]
                        fragments.Write(payload, 6, payload.Length - 6);
                        if (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(2)) == 0)
                        {
                            if (payload[0] == ControlPacket.JsonRpc)
                            {
                                Handle(stream, payload[1], fragments.ToArray());
                            }

                            fragments.SetLength(0);
                        }

                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            _clients.TryRemove(stream, out _);
            stream.Dispose();
            client.Dispose();
        }
    }

    /// <summary>
    /// Hands a TCP segment to its connection; a SYN opens a connection to its destination.
    /// </summary>
    private void Carry(SslStream stream, byte[] packet, ConcurrentDictionary<string, TunnelTcpConnection> connections)
    {
        var segment = TcpSegment.Parse(packet);
        if (segment == null)
        {
            return;
        }

        var key = $"{segment.Source}:{segment.SourcePort}>{segment.Destination}:{segment.DestinationPort}";
        if (connections.TryGetValue(key, out var known))
        {
            known.Receive(segment);
            return;
        }

        if (!segment.Has(TcpSegment.Syn) || segment.Has(TcpSegment.Ack))
        {
            return;
        }

        var connection = new TunnelTcpConnection(segment.Destination, segment.DestinationPort, segment.Source,
            segment.SourcePort, reply => Send(stream, reply));
        connections[key] = connection;
        _ = Task.Run(async () =>
        {
            using var target = new TcpClient();
            try
            {
                await target.ConnectAsync(segment.Destination, segment.DestinationPort);
            }
            catch (SocketException e)
            {
                Log?.Invoke($"{segment.Destination}:{segment.DestinationPort} refused: {e.Message}");
                connection.Refuse(segment);
                connections.TryRemove(key, out _);
                return;
            }

            Carried.Enqueue($"{segment.Destination}:{segment.DestinationPort}");
            var targetStream = target.GetStream();
            connection.OnData = data =>
            {
                try
                {
                    if (data == null)
                    {
                        target.Client.Shutdown(SocketShutdown.Send);
                    }
                    else
                    {
                        targetStream.Write(data);
                    }
                }
                catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
                {
                }
            };
            connection.Accept(segment);
            var buffer = new byte[16384];
            int read;
            try
            {
                while ((read = await targetStream.ReadAsync(buffer)) > 0)
                {
                    connection.Send(buffer.AsSpan(0, read));
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }

            connection.Close();
            connections.TryRemove(key, out _);
        });
    }

    private void Handle(SslStream stream, byte compression, ReadOnlySpan<byte> data)
    {
        string message;
        if (compression == ControlPacket.Zlib)
        {
            using var zlib = new ZLibStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress);
            using var plain = new MemoryStream();
            zlib.CopyTo(plain);
            message = Encoding.UTF8.GetString(plain.ToArray());
        }
        else
        {
            message = Encoding.UTF8.GetString(data);
        }

        Received.Enqueue(message);
        Log?.Invoke("< " + message);
        var answer = _answer(message);
        if (answer != null)
        {
            Log?.Invoke("> " + answer);
            Send(stream, ControlPacket.Make(ControlPacket.JsonRpc, [ControlPacket.Uncompressed, .. Encoding.UTF8.GetBytes(answer)]));
        }
    }

    /// <summary>
    /// A server certificate for the host name and 127.0.0.1, signed by the CA.
    /// </summary>
    private static X509Certificate2 Issue(X509Certificate2 ca, string hostName)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={hostName}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(hostName);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var notAfter = DateTimeOffset.UtcNow.AddYears(1);
        if (notAfter > ca.NotAfter)
        {
            notAfter = ca.NotAfter;
        }

        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5);
        if (notBefore < ca.NotBefore)
        {
            notBefore = ca.NotBefore;
        }

        using var issued = request.Create(ca, notBefore, notAfter, serial);
        using var withKey = issued.CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }
}
