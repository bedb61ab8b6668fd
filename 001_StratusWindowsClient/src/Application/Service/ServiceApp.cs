/*
 * Runs the client as a headless service. The constructor builds one config handler, an optional
 * configure parser and a listener, and hands the listener this object as its connection factory.
 * StartService registers the exception handler, starts the listener and then the business logic,
 * and can wait on the logic thread. Each configurator connection calls CreateService, which builds
 * a fresh JSON-RPC target over the shared parser and handler. Disposal stops the listener before
 * the base class disposes the rest.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.Application.Service;

/// <summary>
/// Hosts the headless service: the configurator's JSON-RPC listener together with the
/// application logic.
/// </summary>
internal class ServiceApp : ApplicationContext, ISystemService, IJsonRpcServiceOnConnectionFactory
{
    private readonly StatusProvider _statusProvider;
    private readonly IServiceServerCommunicationFactory _communicationServerFactory;
    private readonly IConfiguratorManager? _configuratorManager;
    private readonly IPlatformTools _platformTools;
    private readonly LogicFactory _logicFactory;
    private readonly HeadlessConfigHandler _configHandler;
    private readonly ConfigureParser? _configureParser;
    private readonly ServiceListener _listener;

    public ServiceApp(
        StatusProvider statusProvider,
        IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager? configuratorManager,
        IPlatformTools platformTools,
        LogicFactory logicFactory)
        : base(logicFactory, false)
    {
        _statusProvider = statusProvider;
        _communicationServerFactory = communicationServerFactory;
        _configuratorManager = configuratorManager;
        _platformTools = platformTools;
        _logicFactory = logicFactory;
        _configHandler = new HeadlessConfigHandler(statusProvider, configuratorManager);
        // Without a configurator manager there is no parser, and CreateService then refuses every
        // connection.
        _configureParser = configuratorManager == null ? null : new ConfigureParser(configuratorManager, statusProvider.AppSettings.Setup);
        _listener = new ServiceListener(communicationServerFactory, this);
    }

    public async Task StartService(bool blocking = false)
    {
        // Registered before the listener and the logic start.
        App.RegisterAppExceptionHandler();

        // The listener starts first, so the configurator is answered while the logic starts.
        _listener.Start();
        await StartBusinessLogic().ConfigureAwait(false);

        // Without blocking, the call returns once the logic has started; with it, the call returns
        // only when the logic thread ends.
        if (blocking)
        {
            await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A new JSON-RPC target for each configurator connection; all share the parser and the
    /// handler.
    /// </summary>
    public object CreateService()
    {
        // The error is thrown on each connection rather than at construction, so the service still
        // runs its logic without a configurator.
        if (_configureParser == null)
        {
            throw new InvalidOperationException("The service has no configuration to offer.");
        }

        return new ConfiguratorJsonRpcService(_configureParser, _configHandler);
    }

    public override async ValueTask DisposeAsync()
    {
        _listener.Dispose();
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
