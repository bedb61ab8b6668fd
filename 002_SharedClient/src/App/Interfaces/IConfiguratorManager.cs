namespace Shared.Client.App.Interfaces;

/// <summary>
/// The settings a service lets the configurator read and change.
/// </summary>
public interface IConfiguratorManager
{
}
