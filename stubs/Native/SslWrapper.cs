// Stand-in for the product's native SslWrapper library (TLS/DTLS/QUIC tunnels to the gateways,
// zlib packing of control messages, the device log and the TAP multi-user filter). Managed, with
// only the members the client calls. A tunnel is a TLS connection (SslStream) to the gateway,
// authenticated with the client's PKCS#12 and trusting only the given CA; DTLS and QUIC are not
// available here. Packets on the TLS stream delimit themselves (TunnelStream).
using System.Collections.Concurrent;
using Evsatix.Stubs.Tunnel;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    /// <summary>
    /// Packing methods of shim_pack and shim_unpack.
    /// </summary>
    private const byte Uncompressed = 0;
    private const byte ZlibCompression = 2;

    /// <summary>
    /// Outcome of enabling the multi-user filter.
    /// </summary>
    public enum ShimMumResult
    {
        Success = 0,
        NotInstalled = 1,
        NO_DLL = NotInstalled
    }

    /// <summary>
    /// Enables the TAP multi-user filter. This host has none, so it is never installed.
    /// </summary>
    public static ShimMumResult shim_mum_enable()
    {
        return ShimMumResult.NotInstalled;
    }

    /// <summary>
    /// Maps the address to this user in the multi-user filter; without the filter there is
    /// nothing to map.
    /// </summary>
    public static void shim_mum_add_mapping(string ipv4)
    {
    }

    /// <summary>
    /// Removes this user's mapping from the multi-user filter; without the filter there is none.
    /// </summary>
    public static void shim_mum_remove_mapping()
    {
    }

    /// <summary>
    /// Writes a line to the device log, here the client's log.
    /// </summary>
    public static void shim_log_device(string message)
    {
        Log.Info($"[device] {message}");
    }

    private static readonly ConcurrentDictionary<uint, Tunnel> Tunnels = new();
    private static int _lastTunnel;

    /// <summary>
    /// Opens a tunnel to a gateway; returns its handle, 0 on failure with the reason in error.
    /// </summary>
    public static uint shim_connect(string siteName, string host, string ip, int port, int timeoutSeconds,
        bool verifyServer, bool dtls, bool quic, string p12, string ca, string? spaMode, string? spaName,
        string? spaKey, string? sourceIp, string clientVersion, string? connectionBrokers, out VpnDriverError error)
    {
        if (dtls || quic)
        {
            error = new VpnDriverError(VpnErrorCode.ConnectionFailed, $"{(dtls ? "DTLS" : "QUIC")} is not available");
            return 0;
        }

        if (!string.IsNullOrEmpty(spaMode))
        {
            Log.Debug($"[device] {siteName}: single packet authorization '{spaMode}' is not sent by this host");
        }

        X509Certificate2 clientCertificate;
        X509Certificate2 caCertificate;
        try
        {
            clientCertificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12), null);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            error = new VpnDriverError(VpnErrorCode.BadClientCertificate, e.Message);
            return 0;
        }

        try
        {
            caCertificate = LoadCertificate(ca);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            error = new VpnDriverError(VpnErrorCode.BadCACertificate, e.Message);
            return 0;
        }

        var serverError = VpnErrorCode.None;
        var client = new TcpClient();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            client.ConnectAsync(System.Net.IPAddress.Parse(ip), port, timeout.Token).AsTask().GetAwaiter().GetResult();
            var stream = new SslStream(client.GetStream(), false, (_, certificate, _, errors) =>
            {
                serverError = CheckServer(certificate, errors, caCertificate, verifyServer, host);
                return serverError == VpnErrorCode.None;
            });
            stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = string.IsNullOrEmpty(host) ? ip : host,
                ClientCertificates = new X509CertificateCollection { clientCertificate },
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, timeout.Token).GetAwaiter().GetResult();

            var handle = (uint)Interlocked.Increment(ref _lastTunnel);
            Tunnels[handle] = new Tunnel(client, stream);
            error = new VpnDriverError(VpnErrorCode.None, null);
            return handle;
        }
        catch (Exception e) when (e is SocketException or IOException or AuthenticationException
                                      or OperationCanceledException or FormatException)
        {
            client.Dispose();
            error = new VpnDriverError(serverError != VpnErrorCode.None ? serverError : VpnErrorCode.ConnectionFailed,
                e.Message);
            return 0;
        }
    }

    public static void shim_disconnect(uint tunnel)
    {
        if (Tunnels.TryRemove(tunnel, out var open))
        {
            open.Close();
        }
    }

    /// <summary>
    /// How the tunnel's traffic leaves this host: "none", as no address translation is made here.
    /// </summary>
    public static string shim_get_nat_mode(uint tunnel)
    {
        return Tunnels.ContainsKey(tunnel) ? "none" : "";
    }

    /// <summary>
    /// Writes a packet into the tunnel; returns the bytes written.
    /// </summary>
    public static int shim_write(uint tunnel, byte[] buffer, int length, int flags)
    {
        if (!Tunnels.TryGetValue(tunnel, out var open))
        {
            return -1;
        }

        try
        {
            lock (open)
            {
                open.Stream.Write(buffer, 0, length);
                open.Stream.Flush();
            }

            return length;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or NotSupportedException)
        {
            return -1;
        }
    }

    /// <summary>
    /// The next packet the gateway sent through the tunnel; null when the tunnel is closed. Read by
    /// the local proxy (SdpProxyWrapper) that serves the tunnel.
    /// </summary>
    internal static byte[]? ReadPacket(uint tunnel)
    {
        try
        {
            return Tunnels.TryGetValue(tunnel, out var open) ? TunnelStream.ReadPacket(open.Stream) : null;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return null;
        }
    }

    private static VpnErrorCode CheckServer(X509Certificate? certificate, SslPolicyErrors errors,
        X509Certificate2 caCertificate, bool verifyServer, string host)
    {
        if (!verifyServer)
        {
            return VpnErrorCode.None;
        }

        if (certificate == null)
        {
            return VpnErrorCode.BadServerCertificate;
        }

        if (!TunnelStream.IssuedBy(certificate, caCertificate))
        {
            return VpnErrorCode.BadServerCertificate;
        }

        // A gateway reached by a literal address (host "") is not checked by name.
        return !string.IsNullOrEmpty(host) && (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0
            ? VpnErrorCode.ServerNameError
            : VpnErrorCode.None;
    }

    /// <summary>
    /// A certificate in PEM, or as base64 DER.
    /// </summary>
    private static X509Certificate2 LoadCertificate(string certificate)
    {
        return certificate.Contains("-----BEGIN", StringComparison.Ordinal)
            ? X509Certificate2.CreateFromPem(certificate)
            : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate));
    }

    private sealed class Tunnel(TcpClient client, SslStream stream)
    {
        public SslStream Stream { get; } = stream;

        public void Close()
        {
            stream.Dispose();
            client.Dispose();
        }
    }

    /// <summary>
    /// Packs srcLength bytes of src with the method into dst from dstOffset, at most dstMax bytes.
    /// Returns the packed size, or 0 when the method is unknown or the result does not fit.
    /// </summary>
    public static int shim_pack(byte method, byte[] src, int srcLength, byte[] dst, int dstOffset, int dstMax)
    {
        byte[] packed;
        switch (method)
        {
            case Uncompressed:
                packed = src[..srcLength];
                break;
            case ZlibCompression:
                using (var output = new MemoryStream())
                {
                    using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
                    {
                        zlib.Write(src, 0, srcLength);
                    }

                    packed = output.ToArray();
                }

                break;
            default:
                return 0;
        }

        if (packed.Length > dstMax || dstOffset + packed.Length > dst.Length)
        {
            return 0;
        }

        Buffer.BlockCopy(packed, 0, dst, dstOffset, packed.Length);
        return packed.Length;
    }

    /// <summary>
    /// Unpacks srcLength bytes of src from srcOffset with the method into dst, at most dstMax
    /// bytes. Returns the unpacked size, or -1 when the data is broken, the method unknown or the
    /// result does not fit.
    /// </summary>
    public static int shim_unpack(byte method, byte[] src, int srcOffset, int srcLength, byte[] dst, int dstMax)
    {
        int limit = Math.Min(dstMax, dst.Length);
        switch (method)
        {
            case Uncompressed:
                if (srcLength > limit)
                {
                    return -1;
                }

                Buffer.BlockCopy(src, srcOffset, dst, 0, srcLength);
                return srcLength;
            case ZlibCompression:
                try
                {
                    using var zlib = new ZLibStream(new MemoryStream(src, srcOffset, srcLength), CompressionMode.Decompress);
                    int total = 0;
                    int read;
                    while ((read = zlib.Read(dst, total, limit - total)) > 0)
                    {
                        total += read;
                        if (total == limit)
                        {
                            // Full: anything left means the result does not fit.
                            return zlib.ReadByte() == -1 ? total : -1;
                        }
                    }

                    return total;
                }
                catch (InvalidDataException)
                {
                    return -1;
                }
            default:
                return -1;
        }
    }
}
