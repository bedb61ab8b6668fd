namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Makes the provider handler of an identity provider.
/// </summary>
public class ProviderHandlerFactory
{
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool remedy)
    {
        throw new NotImplementedException("issue 7");
    }
}
