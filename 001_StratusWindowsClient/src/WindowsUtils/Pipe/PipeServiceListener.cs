using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;
using System;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

/// <summary>
/// Represents a service listener implemented in client windows app
/// Uses pipe communication to establish connection between client and service
/// </summary>
public class PipeServiceListener : IServiceListener, IPipeStreamTransceiver
{
    private readonly ICommunicationServer _pipeServer;
    private readonly LiveAppHandler _liveAppHandler;

    public event PipeStreamOpenDelegate? OnPipeStreamOpen;
    public event Action? OnShutdown;

    /// <param name="allowedUser">If specified, only this Windows user can open the communication pipe.</param>
    public PipeServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory, string pipeServerName, bool quitOnConnectionLost, string debugName, string? allowedUser = null)
    {
        // The live-app handler reports shutdown through this listener's OnShutdown event, so
        // subscribers added after construction still get it.
        _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost, () => OnShutdown?.Invoke());
        // Only the interactive-user rule is passed here, so the administrators rule is not part of
        // this pipe's ACL.
        _pipeServer = new PipeServerFactory(
            pipeServerName, [PipeServerFactory.UserAccessRule],
            debugName, allowedUser)
            .Create(start: false);
        // The handler is attached before Start, which the factory defers with start false, so no
        // early connection is missed.
        _pipeServer.OnConnectionOpen += Listener_OnConnectionOpen;
    }

    public void Dispose() => Dispose(true);

    public void Dispose(bool killConnections)
    {
        // The pipe server is stopped first so no new connection can reach the live-app handler
        // while it is being disposed.
        _pipeServer.Dispose();
        _liveAppHandler.Dispose(killConnections);
    }

    public void Start()
    {
        _pipeServer.Start();
    }

    public Task<bool> PingAsync(int timeoutMilliseconds)
    {
        return _liveAppHandler.PingAsync(timeoutMilliseconds);
    }

    private void Listener_OnConnectionOpen(ICommunication octetCommunication)
    {
        var communication = new TextLineStreamToMessageCommunication(octetCommunication);
        ITextMessageCommunication? messageCommunication = _liveAppHandler.CreateLiveApp(communication);
        // When no live app could be created the raw connection is disposed, and no pipe-stream
        // event fires for it.
        if (messageCommunication == null)
        {
            octetCommunication.Dispose();
            return;
        }

        if (octetCommunication is PipeCommunication pipeCommunication)
        {
            OnPipeStreamOpen?.Invoke(pipeCommunication);
        }
    }
}
