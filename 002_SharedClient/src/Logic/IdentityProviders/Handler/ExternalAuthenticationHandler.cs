using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Logs in at an external identity provider: opens the provider's page in the user's browser and
/// takes the answer on a local HTTP server.
/// </summary>
public abstract class ExternalAuthenticationHandler
{
    /// <summary>
    /// Starts the server the browser sends the login result to.
    /// </summary>
    public HttpServer StartCallbackServer(ExternalProviderService service)
    {
        var server = CreateHttpServer(service);
        server.Start();
        return server;
    }

    /// <summary>
    /// By default on a free port.
    /// </summary>
    protected virtual HttpServer CreateHttpServer(ExternalProviderService service)
    {
        return RestServerFactory.CreateWwwFormRestServer(0, service);
    }

    /// <summary>
    /// Opens the url for the user; saml tells a SAML login from others, remedy a login asked for
    /// by a gateway, and the instance names the interface that started it.
    /// </summary>
    public abstract void OpenBrowserAndNavigate(string url, bool saml, bool remedy, Guid? liveAppInstance = null);
}
