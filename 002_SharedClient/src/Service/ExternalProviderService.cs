namespace Shared.Client.Service;

/// <summary>
/// What the browser sends back to the client after a login at an external identity provider:
/// "/saml" with the SAML token, or "/code" with an authorization code.
/// </summary>
public class ExternalProviderService
{
    public event SamlTokenReceived OnSamlTokenReceived;

    public event AuthCodeReceived OnAuthCodeReceived;

    public string Saml(string token)
    {
        OnSamlTokenReceived?.Invoke(new SamlTokenContract { Token = token });
        return "Login received. You can close this page.";
    }

    public async Task<string> Code(string code)
    {
        if (OnAuthCodeReceived != null)
        {
            await OnAuthCodeReceived(code).ConfigureAwait(false);
        }

        return "Login received. You can close this page.";
    }
}
