namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A login with stored credentials and auto-login options.
/// </summary>
public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }

    bool UseStoredCredentials { get; set; }

    bool AutoLoginOngoing { get; set; }
}
