using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator;

/// <summary>
/// Applies a configuration the configurator sends to the service's settings, and reports what
/// is configured.
/// </summary>
public class ConfigureParser
{
    private readonly IConfiguratorManager _configuratorManager;
    private readonly Setup _setup;

    public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
    {
        _configuratorManager = configuratorManager;
        _setup = setup;
    }

    /// <summary>
    /// Applies each value the configuration holds; one result per value. Authentication values
    /// are skipped when ignoreAuthenticationParameters is set.
    /// </summary>
    public ConfigurationResponseContract Parse(ConfigurationContract configuration, bool ignoreAuthenticationParameters)
    {
        throw new NotImplementedException("issue 10");
    }

    /// <summary>
    /// Whether a controller URL is configured, and which.
    /// </summary>
    public InformationContract GetControllerUrlResponse()
    {
        throw new NotImplementedException("issue 10");
    }

    /// <summary>
    /// Whether a way to sign in (credentials or a certificate) is configured, and which.
    /// </summary>
    public InformationContract GetProviderResponse()
    {
        throw new NotImplementedException("issue 10");
    }

    public StoredConfigurationContract GetStoredConfiguration()
    {
        return new StoredConfigurationContract { Configs = [GetControllerUrlResponse(), GetProviderResponse()] };
    }

    /// <summary>
    /// Removes the stored controller URL, credentials and certificate choice.
    /// </summary>
    public void RemoveConfiguration()
    {
        throw new NotImplementedException("issue 10");
    }
}
