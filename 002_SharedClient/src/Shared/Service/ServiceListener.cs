/*
 * Runs a communication server and gives each accepted connection its own JSON-RPC endpoint over a
 * line-based text channel, with a new target object from the service factory. The open endpoints
 * are kept in a list that, like the disposed flag, is guarded by _lock, so a connection opening
 * during Dispose is closed rather than kept. Start must be called before any connection is served;
 * Dispose stops the server and closes the tracked endpoints, and later calls do nothing.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Service;

/// <summary>
/// Serves JSON-RPC on the connections of a service's server, with a new target for each
/// connection.
/// </summary>
public class ServiceListener : IDisposable
{
    private readonly object _lock = new();
    private readonly IServiceServerCommunicationFactory _communicationFactory;
    private readonly IJsonRpcServiceOnConnectionFactory _serviceFactory;
    private readonly List<JsonRpc> _connections = new();
    private ICommunicationServer? _server;
    private bool _disposed;

    public ServiceListener(IServiceServerCommunicationFactory communicationFactory,
        IJsonRpcServiceOnConnectionFactory serviceFactory)
    {
        _communicationFactory = communicationFactory;
        _serviceFactory = serviceFactory;
    }

    public void Start()
    {
        // The server is made unstarted so the handler is attached before any connection can
        // arrive.
        var server = _communicationFactory.Create(start: false);
        server.OnConnectionOpen += OnConnectionOpen;
        lock (_lock)
        {
            _server = server;
        }

        server.Start();
    }

    private void OnConnectionOpen(ICommunication communication)
    {
        var jsonRpc = JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(communication),
            "ServiceListenerRpc", _serviceFactory.CreateService());
        lock (_lock)
        {
            // A connection that opens after Dispose took its copy would never be closed, so it is
            // disposed here.
            if (_disposed)
            {
                jsonRpc.Dispose();
                return;
            }

            _connections.Add(jsonRpc);
        }

        // Keeps the list to live connections, so Dispose does not close one twice.
        jsonRpc.Disconnected += (_, _) =>
        {
            lock (_lock)
            {
                _connections.Remove(jsonRpc);
            }
        };
        jsonRpc.StartListening();
        Log.Debug("Service connection opened.");
    }

    public void Dispose()
    {
        List<JsonRpc> connections;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // A copy is taken under the lock; the connections are closed outside it, where their
            // Disconnected handlers can take it.
            connections = new List<JsonRpc>(_connections);
            _connections.Clear();
        }

        // The server stops first, so no connection opens meanwhile.
        _server?.Dispose();
        connections.ForEach(connection => connection.Dispose());
    }
}
