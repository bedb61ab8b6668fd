using System;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using StreamJsonRpc;
using Stratus.WindowsClient.Updater.Contracts;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Asks the update service, over its pipe, to install a downloaded client update.
    /// </summary>
    public sealed class UpdaterClient : IDisposable
    {
        private const string PipeName = "evsatix.updater.service";
        private const int ConnectTimeout = 10;

        private ITextMessageCommunication? _communication;
        private JsonRpc? _jsonRpc;

        /// <summary>
        /// Connects to the update service; throws when it cannot be reached.
        /// </summary>
        public void Start()
        {
            _communication = new PipeClientFactory(PipeName, ConnectTimeout).Create();
            _jsonRpc = JsonRpcFactory.CreateJsonRpc(_communication, "UpdaterClientRpc");
            _jsonRpc.StartListening();
        }

        /// <summary>
        /// True when the service accepted the installer at the path.
        /// </summary>
        public Task<bool> TryUpdateAsync(string path)
        {
            if (_jsonRpc == null)
            {
                throw new InvalidOperationException("The updater client is not started.");
            }

            return _jsonRpc.InvokeWithParameterObjectAsync<bool>("update", new UpdateContract { Path = path });
        }

        public void Dispose()
        {
            _jsonRpc?.Dispose();
            _communication?.Dispose();
        }
    }
}
