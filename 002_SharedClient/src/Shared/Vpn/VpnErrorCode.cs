namespace Shared.Vpn;

/// <summary>
/// Errors a VPN driver or tunnel reports; the numbers are the JSON-RPC error codes the driver
/// sends.
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    BadClientCertificate = 1,
    BadServerCertificate = 2,
    BadCACertificate = 3,
    ServerNameError = 4,
    CrlMissing = 5,
    CrlCertRevoked = 6,
    /// <summary>
    /// The tunnel could not be opened for another reason (unreachable, timed out, protocol not
    /// available); retried without a new certificate.
    /// </summary>
    ConnectionFailed = 7
}
