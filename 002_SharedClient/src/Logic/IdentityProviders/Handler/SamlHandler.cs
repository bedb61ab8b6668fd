namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Runs a SAML login in the user's browser or the interface's web view.
/// </summary>
public class SamlHandler : ProviderHandler
{
    public override Task RenewTokenAsync(Func<Task> onInput, Guid? liveAppInstance, bool remedy, bool autoLogin)
    {
        throw new NotImplementedException("issue 7");
    }

    /// <summary>
    /// Shows the login page again, as after the user reloaded it.
    /// </summary>
    public void Retry(SamlProvider provider, Guid? liveAppInstance)
    {
        throw new NotImplementedException("issue 7");
    }
}
