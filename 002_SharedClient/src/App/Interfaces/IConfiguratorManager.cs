using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The settings a service lets the configurator read and change.
/// </summary>
public interface IConfiguratorManager
{
    Credentials GetCredentials();

    void StoreCredentials(Credentials credentials);

    void RemoveCredentials();
}
