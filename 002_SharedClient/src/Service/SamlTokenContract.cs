namespace Shared.Client.Service;

/// <summary>
/// The SAML token the identity provider's page posts back to the client.
/// </summary>
public class SamlTokenContract
{
    public string Token { get; set; }
}
