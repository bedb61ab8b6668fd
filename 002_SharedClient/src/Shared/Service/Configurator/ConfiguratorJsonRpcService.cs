using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using StreamJsonRpc;

namespace Shared.Service.Configurator;

/// <summary>
/// The JSON-RPC calls of the configurator (send-config, get-config, get-status, remove-config,
/// request-reload) that every service answers on its pipe.
/// </summary>
public class ConfiguratorJsonRpcService
{
    private readonly ConfigureParser _configureParser;
    private readonly ServiceConfigHandler _serviceConfigHandler;

    public ConfiguratorJsonRpcService(ConfigureParser configureParser, ServiceConfigHandler serviceConfigHandler)
    {
        _configureParser = configureParser;
        _serviceConfigHandler = serviceConfigHandler;
    }

    /// <summary>
    /// When set, credentials and certificates in a sent configuration are not applied.
    /// </summary>
    public bool IgnoreAuthenticationParameters { get; set; }

    [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
    public async Task<ConfigurationResponseContract> SendConfigAsync(ConfigurationContract configuration)
    {
        Log.Info("Received configuration.");
        var response = _configureParser.Parse(configuration, IgnoreAuthenticationParameters);
        // The new configuration takes effect at once when any of it was applied.
        if (response.Results.Any(result => result.Success))
        {
            await _serviceConfigHandler.ReloadAsync().ConfigureAwait(false);
        }

        return response;
    }

    [JsonRpcMethod("get-config")]
    public StoredConfigurationContract GetConfig()
    {
        Log.Info("Received request for the configuration.");
        return _configureParser.GetStoredConfiguration();
    }

    [JsonRpcMethod("get-status", UseSingleObjectParameterDeserialization = true)]
    public StatusResponseContract GetStatus(StatusContract? status = null)
    {
        Log.Info("Received request for the status.");
        return _serviceConfigHandler.GetStatus(status?.ShowDetails ?? false);
    }

    [JsonRpcMethod("remove-config")]
    public GenericContract RemoveConfig()
    {
        Log.Info("Received request to remove the configuration.");
        _configureParser.RemoveConfiguration();
        Logout();
        return new GenericContract { Success = true };
    }

    [JsonRpcMethod("request-reload")]
    public async Task<GenericContract> RequestReloadAsync()
    {
        Log.Info("Received request to reload the configuration.");
        await _serviceConfigHandler.ReloadAsync().ConfigureAwait(false);
        return new GenericContract { Success = true };
    }

    /// <summary>
    /// Signs out; not a configurator call of its own.
    /// </summary>
    [JsonRpcIgnore]
    public GenericContract RequestLogout()
    {
        Logout();
        return new GenericContract { Success = true };
    }

    protected virtual void Logout()
    {
        _serviceConfigHandler.Logout();
    }
}
