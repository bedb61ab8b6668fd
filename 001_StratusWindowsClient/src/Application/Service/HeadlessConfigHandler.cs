using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Exceptions;

namespace Stratus.WindowsClient.Application.Service;

/// <summary>
/// The headless service's side of the configurator: answers each sign-in the client logic asks
/// for with what the configurator stored, and reports the setup's and the sign-in's errors.
/// </summary>
internal class HeadlessConfigHandler : ServiceConfigHandler
{
    private readonly StatusProvider _statusProvider;
    private readonly IConfiguratorManager? _configuratorManager;
    private string? _setupError;
    private string? _loginError;

    public HeadlessConfigHandler(StatusProvider statusProvider, IConfiguratorManager? configuratorManager)
        : base(statusProvider)
    {
        _statusProvider = statusProvider;
        _configuratorManager = configuratorManager;
        statusProvider.SetupLogic.OnInitializeSetupResult += errorMessage => _setupError = errorMessage;
        statusProvider.OnPendingConsumerActionsUpdatedAsync += ConsumerActionsUpdatedAsync;
    }

    /// <summary>
    /// A sign-in waiting for an answer, as after a wrong password, is answered again with the
    /// configuration as it is now.
    /// </summary>
    public override async Task ReloadAsync()
    {
        _setupError = null;
        _loginError = null;
        await base.ReloadAsync().ConfigureAwait(false);

        var loginAction = PendingLoginAction;
        if (loginAction is { Authenticating: false })
        {
            await RespondAsync(loginAction).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Signing out, as when the configuration is removed, drops the errors of the old one.
    /// </summary>
    public override void Logout()
    {
        _setupError = null;
        _loginError = null;
        base.Logout();
    }

    protected override string GetError()
    {
        return _loginError ?? _setupError ?? "";
    }

    private ILoginAction? PendingLoginAction => _statusProvider.GetPendingConsumerActions().FindFirstLoginAction();

    private async Task ConsumerActionsUpdatedAsync()
    {
        var loginAction = PendingLoginAction;
        if (loginAction == null || loginAction.Authenticating)
        {
            return;
        }

        // A failed sign-in comes back as the next login action, carrying the error; it is
        // answered again when the configuration is reloaded.
        if (loginAction.ErrorMessage.HasError())
        {
            Log.Warn($"Sign-in failed: {loginAction.ErrorMessage.Message}");
            _loginError = loginAction.ErrorMessage.Message;
            return;
        }

        await RespondAsync(loginAction).ConfigureAwait(false);
    }

    private async Task RespondAsync(ILoginAction loginAction)
    {
        if (_configuratorManager == null)
        {
            Log.Warn("No configuration to sign in with.");
            return;
        }

        try
        {
            Log.Info("Signing in with the configuration.");
            _loginError = null;
            await loginAction.PlapResponseAsync(_configuratorManager).ConfigureAwait(false);
            return;
        }
        catch (OnboardingProviderNotSupportedException)
        {
            Log.Warn("On-boarding with two-factor authentication is not supported by the service.");
            _loginError = "On-boarding not supported";
        }
        catch (ProviderNotSupportedException)
        {
            Log.Warn("Unsupported provider selected.");
            _loginError = "Unsupported provider";
        }

        await loginAction.CancelAsync().ConfigureAwait(false);
    }
}
