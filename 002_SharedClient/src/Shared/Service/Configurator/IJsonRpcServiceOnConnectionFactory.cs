namespace Shared.Service.Configurator;

/// <summary>
/// Makes the JSON-RPC target for each connection a service accepts.
/// </summary>
public interface IJsonRpcServiceOnConnectionFactory
{
    object CreateService();
}
