namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Runs the part of a login that happens at the identity provider.
/// </summary>
public abstract class ProviderHandler
{
    /// <summary>
    /// Gets a new proof of login; onInput is called when the provider's answer has arrived.
    /// </summary>
    public abstract Task RenewTokenAsync(Func<Task> onInput, Guid? liveAppInstance, bool remedy, bool autoLogin);

    /// <summary>
    /// Stops what the handler started, such as a callback server.
    /// </summary>
    public virtual void CleanUp()
    {
    }
}
