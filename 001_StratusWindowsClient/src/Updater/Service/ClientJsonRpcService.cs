/*
 * Exposes a JSON-RPC "update" method that logs the incoming contract as JSON and hands its path to
 * the injected installer, returning the installer's boolean result to the caller.
 */
using StreamJsonRpc;
using Stratus.WindowsClient.Updater.Contracts;
using Shared.Debug;
using Shared.Utility.Json;


namespace Stratus.WindowsClient.Updater.Service
{
    public class ClientJsonRpcService(IInstaller installer)
    {
        private readonly IInstaller _installer = installer;

        /// <summary>
        /// UseSingleObjectParameterDeserialization maps the whole params object onto one
        /// UpdateContract rather than onto positional arguments.
        /// </summary>
        [JsonRpcMethod("update", UseSingleObjectParameterDeserialization = true)]
        public bool Update(UpdateContract updateContract)
        {
            Log.Debug($"Received update request with contract: '{updateContract.ToJson()}'");
            return _installer.RunFromPath(updateContract.Path);
        }
    }
}
