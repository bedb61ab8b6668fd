namespace Shared.Vpn;

public static class VpnErrorCodeExtensions
{
    /// <summary>
    /// True when the gateway refused the client's VPN certificate, which a new certificate mends.
    /// </summary>
    public static bool IsBadClientCertificate(this VpnErrorCode code)
    {
        return code == VpnErrorCode.BadClientCertificate;
    }
}
