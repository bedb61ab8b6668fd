using Shared.Client.Logic.Components.Ui;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Http.Server;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Runs a SAML login in the user's browser or the interface's web view.
/// </summary>
public class SamlHandler : ProviderHandler
{
    /// <summary>
    /// The query parameter of the login page that names where the identity provider sends the
    /// browser with the token: the callback server's "saml" path.
    /// </summary>
    public const string RelayStateParameter = "relayState";

    private readonly ExternalAuthenticationHandler? _externalAuthenticationHandler;
    private readonly ActionCenter _actionCenter;
    private readonly SamlProvider _provider;
    private readonly bool _remedy;
    private readonly ExternalProviderService _service = new();
    private HttpServer? _callbackServer;
    private Func<Task>? _onInput;

    public SamlHandler(ExternalAuthenticationHandler? externalAuthenticationHandler, ActionCenter actionCenter,
        SamlProvider provider, bool remedy)
    {
        _externalAuthenticationHandler = externalAuthenticationHandler;
        _actionCenter = actionCenter;
        _provider = provider;
        _remedy = remedy;
        _service.OnSamlTokenReceived += HandleSamlToken;
    }

    /// <summary>
    /// Starts the callback server and shows the login page: in the web view of the interface that
    /// asked for the login, else in the user's browser. Returns once the page is shown; onInput
    /// runs when the token has arrived.
    /// </summary>
    public override Task RenewTokenAsync(Func<Task> onInput, Guid? liveAppInstance, bool remedy, bool autoLogin)
    {
        _onInput = onInput;
        _callbackServer ??= (_externalAuthenticationHandler ?? throw new InvalidOperationException(
            "This client cannot take a web login.")).StartCallbackServer(_service);
        Log.Info($"Waiting for the SAML token on '{_callbackServer.BaseUrl}'.");
        ShowLoginPage(liveAppInstance);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the login page again, as after the user reloaded it.
    /// </summary>
    public void Retry(SamlProvider provider, Guid? liveAppInstance)
    {
        if (_callbackServer == null)
        {
            return;
        }

        ShowLoginPage(liveAppInstance);
    }

    /// <summary>
    /// The callback server is closed a moment later, so that the page the token came with still
    /// gets its answer.
    /// </summary>
    public override void CleanUp()
    {
        _service.OnSamlTokenReceived -= HandleSamlToken;
        var callbackServer = _callbackServer;
        _callbackServer = null;
        if (callbackServer != null)
        {
            _ = Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ => callbackServer.Dispose(), TaskScheduler.Default);
        }
    }

    private void ShowLoginPage(Guid? liveAppInstance)
    {
        var callback = _callbackServer!.BaseUrl + "saml";
        var redirectUrl = _provider.RedirectUrl ?? throw new InvalidOperationException($"{_provider} has no login page.");
        var url = redirectUrl + (redirectUrl.Contains('?') ? "&" : "?") + RelayStateParameter + "=" + Uri.EscapeDataString(callback);
        if (liveAppInstance != null || _externalAuthenticationHandler == null)
        {
            _actionCenter.SendSamlLink(url, liveAppInstance);
        }
        else
        {
            _externalAuthenticationHandler.OpenBrowserAndNavigate(url, true, _remedy, liveAppInstance);
        }
    }

    private void HandleSamlToken(SamlTokenContract token)
    {
        Log.Info("SAML token received.");
        _provider.Token = token.Token;
        var onInput = _onInput;
        if (onInput != null)
        {
            _ = Task.Run(onInput);
        }
    }
}
