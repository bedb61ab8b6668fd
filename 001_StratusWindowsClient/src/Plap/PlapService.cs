/*
 * Wires the service process together. The constructor builds a ServiceListener, whose JSON-RPC
 * services come from PlapJsonRpcServiceFactory, and a PlapApp for the business logic. StartService
 * logs unhandled exceptions as fatal, starts the listener, then runs the app, which may block.
 * DisposeAsync tears both down in the same order, listener first.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;

namespace Stratus.WindowsClient.Plap;

internal class PlapService : ISystemService, IAsyncDisposable
{
    private readonly ServiceListener _plapListener;
    private readonly PlapApp _application;

    public PlapService(
        StatusProvider statusProvider,
        IConfiguratorManager configuratorManager,
        IServiceServerCommunicationFactory communicationServerFactory,
        LogicFactory logicFactory,
        IPlapSessionConsumer plapSessionConsumer)
    {
        _plapListener = new ServiceListener(
            communicationServerFactory,
            new PlapJsonRpcServiceFactory(statusProvider, configuratorManager, plapSessionConsumer));

        _application = new PlapApp(logicFactory);
    }

    public async ValueTask DisposeAsync()
    {
        _plapListener?.Dispose();

        if (_application != null)
        {
            await _application.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task StartService(bool blocking = false)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var exception = (Exception)args.ExceptionObject;
            Log.Fatal("SSO service".CreateCallerLog($"Unhandled exception '{exception}'"));
        };

        // The listener starts before Run so RPC requests are served while the business logic is
        // starting or while Run blocks.
        _plapListener.Start();

        // Application class will do a blocking operation here if blocking is true
        await _application.Run(blocking);
    }
}
