namespace Shared.Client.App.Interfaces;

/// <summary>
/// The settings manager of a service: its settings and what the configurator may change.
/// </summary>
public interface IConfiguratorSettingsManager : ISettingsManager, IConfiguratorManager
{
}
