namespace Shared.Client.Tokens;

/// <summary>
/// The tunnel protocol of a gateway; its lowercase name is the protocol string the VPN side uses.
/// </summary>
public enum ConnectionHandshake
{
    Tls,
    Dtls,
    Quic
}
