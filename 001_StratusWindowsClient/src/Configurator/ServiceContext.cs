/*
 * Wraps the service's JSON-RPC calls. Each public method names one RPC method and an optional
 * parameter object and delegates to FetchContractAsync. That method opens a new connection from
 * the factory for every call, invokes the method, waits under a timeout token and returns the
 * deserialized contract. Status and details both call get-status and differ only in ShowDetails.
 * No connection outlives a single request.
 */
using System.Diagnostics.CodeAnalysis;

using Microsoft.VisualStudio.Threading;

using Shared.Base.Stream.Interfaces;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;

using StreamJsonRpc;

namespace Stratus.WindowsClient.Configurator;

internal class ServiceContext
{
    private ITextCommunicationFactory configuratorCommunicationFactory;

    public ServiceContext(ITextCommunicationFactory configuratorCommunicationFactory)
    {
        this.configuratorCommunicationFactory = configuratorCommunicationFactory;
    }

    public Task<ConfigurationResponseContract> SendConfigurationAsync(ConfigurationContract contract)
    {
        return FetchContractAsync<ConfigurationResponseContract>("send-config", contract);
    }

    public Task<GenericContract> RemoveConfigAsync()
    {
        return FetchContractAsync<GenericContract>("remove-config");
    }

    public Task<GenericContract> RequestReloadAsync()
    {
        return FetchContractAsync<GenericContract>("request-reload");
    }

    public Task<StoredConfigurationContract> GetConfigAsync()
    {
        return FetchContractAsync<StoredConfigurationContract>("get-config");
    }

    public Task<StatusResponseContract> GetStatusAsync()
    {
        return FetchContractAsync<StatusResponseContract>("get-status", new StatusContract());
    }
    
    public Task<StatusResponseContract> GetDetailsAsync()
    {
        return FetchContractAsync<StatusResponseContract>("get-status", new StatusContract { ShowDetails = true });
    }
    
    [UnconditionalSuppressMessage("Trimming", "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming", Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
    private async Task<T> FetchContractAsync<T>(string method, object contract = null)
    {
        try
        {
            Log.Info("Connecting to the service.");
            ITextMessageCommunication communication = configuratorCommunicationFactory.Create();
            // The using ties the RPC object's lifetime to this one request; it is disposed when
            // the method returns or throws.
            using var rpc = JsonRpcFactory.CreateJsonRpc(communication, "ConfiguratorServiceRpc");
            // StreamJsonRpc must be listening before a response can be read, so this precedes the
            // invoke.
            rpc.StartListening();
            
            Log.Info($"Connection succeeded. Sending {method} request.");
            // Without a contract the method is invoked with no parameter object, rather than with
            // a null argument.
            var invokeTask = contract is null
                ? rpc.InvokeWithParameterObjectAsync<T>(method)
                : rpc.InvokeWithParameterObjectAsync<T>(method, contract);

            using var tokenSource = CommunicationHelper.GetTimeoutTokenSource();
            // WithCancellation stops the wait when the timeout token fires, which surfaces as an
            // exception caught below; it does not cancel the request already sent.
            T result = await invokeTask.WithCancellation(tokenSource.Token).ConfigureAwait(false);
            Log.Info("Response received.");

            // The guard avoids serializing the result when debug output would be discarded anyway.
            if (Log.IsDebugEnabled)
                Log.Debug($"Returned JSON '{Serializer.ToJson(result)}'");

            return result;
        }
        catch (Exception e)
        {
            Log.Warn($"Unexpected error: '{e.Message}'");
            // Rethrowing the inner exception, when there is one, lets callers such as RunAsync
            // match the underlying type, for example UnauthorizedAccessException.
            throw e.InnerException ?? e;
        }
    }
}
