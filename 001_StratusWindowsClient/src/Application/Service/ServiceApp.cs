using System;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.Application.Service;

/// <summary>
/// Hosts the headless service: the configurator's JSON-RPC listener together with the
/// application logic.
/// </summary>
internal class ServiceApp : ISystemService, IAsyncDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly IServiceServerCommunicationFactory _communicationServerFactory;
    private readonly IConfiguratorManager? _configuratorManager;
    private readonly IPlatformTools _platformTools;
    private readonly LogicFactory _logicFactory;

    public ServiceApp(
        StatusProvider statusProvider,
        IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager? configuratorManager,
        IPlatformTools platformTools,
        LogicFactory logicFactory)
    {
        _statusProvider = statusProvider;
        _communicationServerFactory = communicationServerFactory;
        _configuratorManager = configuratorManager;
        _platformTools = platformTools;
        _logicFactory = logicFactory;
    }

    public Task StartService(bool blocking = false)
    {
        throw new NotImplementedException("issue 10");
    }

    public ValueTask DisposeAsync()
    {
        throw new NotImplementedException("issue 10");
    }
}
