// Stand-in for the product's native SslWrapper library (TLS/DTLS/QUIC tunnels to the gateways,
// zlib packing of control messages, the device log and the TAP multi-user filter). Managed, with
// only the members the client calls. The tunnel members are issue 9's job.
using System.IO.Compression;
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

    /// <summary>
    /// Opens a tunnel to a gateway; returns its handle, 0 on failure with the reason in error.
    /// </summary>
    public static uint shim_connect(string siteName, string host, string ip, int port, int timeoutSeconds,
        bool verifyServer, bool dtls, bool quic, string p12, string ca, string? spaMode, string? spaName,
        string? spaKey, string? sourceIp, string clientVersion, string? connectionBrokers, out VpnDriverError error)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void shim_disconnect(uint tunnel)
    {
        throw new NotImplementedException("issue 9");
    }

    public static string shim_get_nat_mode(uint tunnel)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// Writes a packet into the tunnel; returns the bytes written.
    /// </summary>
    public static int shim_write(uint tunnel, byte[] buffer, int length, int flags)
    {
        throw new NotImplementedException("issue 9");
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
