namespace Shared.Client.Types.RsaKey;

/// <summary>
/// An RSA key pair in PEM text: the public key goes to the controller to be signed, the private
/// key stays with the client.
/// </summary>
public class RsaKeyPair(string publicKey, string privateKey)
{
    public string PublicKey { get; } = publicKey;

    public string PrivateKey { get; } = privateKey;
}
