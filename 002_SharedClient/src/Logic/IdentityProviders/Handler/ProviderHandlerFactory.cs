using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Makes the provider handler of an identity provider.
/// </summary>
public class ProviderHandlerFactory
{
    private readonly ExternalAuthenticationHandler? _externalAuthenticationHandler;
    private readonly ActionCenter _actionCenter;

    /// <param name="externalAuthenticationHandler">Null in modes that cannot open a browser.</param>
    public ProviderHandlerFactory(ExternalAuthenticationHandler? externalAuthenticationHandler, ActionCenter actionCenter)
    {
        _externalAuthenticationHandler = externalAuthenticationHandler;
        _actionCenter = actionCenter;
    }

    /// <summary>
    /// Only web logins have a provider handler; remedy tells a login a gateway asked for.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool remedy)
    {
        return identityProvider switch
        {
            SamlProvider samlProvider => new SamlHandler(_externalAuthenticationHandler, _actionCenter, samlProvider, remedy),
            _ => throw new NotSupportedException($"{identityProvider} logs in without a provider handler."),
        };
    }
}
