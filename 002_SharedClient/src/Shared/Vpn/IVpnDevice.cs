namespace Shared.Vpn;

/// <summary>
/// A device that carries a deployment's traffic.
/// </summary>
public interface IVpnDevice
{
    string? Ip4 { get; }

    string? Ip6 { get; }

    void Connect();

    /// <summary>
    /// Sets up the deployment (JSON) with the client certificate (PKCS#12) and the CA.
    /// </summary>
    void Deploy(string deploymentJson, string? p12, string? ca);

    bool WritePacket(byte[] pkt, int len);

    void Restart();

    void Logout(bool undeploy = true);
}
