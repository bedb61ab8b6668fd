/*
 * Creates a PlapJsonRpcService for each connection. The login handler and configure parser are
 * built once in the constructor and shared by every service created. The session consumer is
 * passed through unchanged.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.RpcService;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;

namespace Stratus.WindowsClient.Plap.Factory
{
    public class PlapJsonRpcServiceFactory : IJsonRpcServiceOnConnectionFactory
    {
        private IPlapSessionConsumer _plapSessionConsumer;

        public PlapJsonRpcServiceFactory(StatusProvider statusProvider, IConfiguratorManager configurationManager, IPlapSessionConsumer plapSessionConsumer)
        {
            _plapSessionConsumer = plapSessionConsumer;
            _plapLoginHandler = new PlapLoginHandler(statusProvider, configurationManager);
            _configureParser = new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup);
        }

        /// <summary>
        /// Each call returns a new service, but it holds the same handler, parser and session
        /// consumer instances as the others.
        /// </summary>
        public object CreateService()
        {
            return new PlapJsonRpcService(_plapLoginHandler, _configureParser, _plapSessionConsumer);
        }

        private readonly PlapLoginHandler _plapLoginHandler;
        private readonly ConfigureParser _configureParser;
    }
}
