using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Factory;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection;

/// <summary>
/// Serves the UI connections of one listener: each connection gets its own live app, reached
/// with JSON-RPC over the connection's text channel.
/// </summary>
public class LiveAppHandler : IDisposable
{
    private readonly EmpowerLiveAppFactory _liveAppFactory;
    private readonly bool _quitOnConnectionLost;
    private readonly Action _onShutdown;
    private readonly object _lock = new();
    private readonly List<(EmpowerLiveApp LiveApp, JsonRpc JsonRpc)> _liveApps = [];
    private bool _disposed;

    /// <param name="quitOnConnectionLost">True to ask for shutdown when the last UI connection ends.</param>
    /// <param name="onShutdown">Called to ask for the shutdown.</param>
    public LiveAppHandler(EmpowerLiveAppFactory liveAppFactory, bool quitOnConnectionLost, Action onShutdown)
    {
        _liveAppFactory = liveAppFactory;
        _quitOnConnectionLost = quitOnConnectionLost;
        _onShutdown = onShutdown;
    }

    /// <summary>
    /// Starts a live app on a new connection. Returns the channel it serves, or null when none
    /// could be started; the caller then closes the connection.
    /// </summary>
    public ITextMessageCommunication? CreateLiveApp(ITextMessageCommunication communication)
    {
        EmpowerLiveApp? liveApp = null;
        JsonRpc? jsonRpc = null;
        try
        {
            liveApp = _liveAppFactory.CreateLiveApp();
            jsonRpc = JsonRpcFactory.CreateJsonRpc(communication, $"ui {liveApp.Instance}", liveApp.RpcService);
            liveApp.Attach(jsonRpc);

            lock (_lock)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(LiveAppHandler));
                }

                _liveApps.Add((liveApp, jsonRpc));
            }

            jsonRpc.StartListening();
        }
        catch (Exception e)
        {
            Log.Error($"Could not start a live app for the UI: {e.Message}");
            if (liveApp != null && jsonRpc != null)
            {
                lock (_lock)
                {
                    _liveApps.Remove((liveApp, jsonRpc));
                }
            }

            liveApp?.Dispose();
            jsonRpc?.Dispose();
            return null;
        }

        Log.Info($"UI connected (live app {liveApp.Instance}).");
        _ = WatchConnectionAsync(liveApp, jsonRpc);
        return communication;
    }

    /// <summary>
    /// True when some UI answers the ping within the time; an error answer counts, since the UI
    /// had to be there to give it.
    /// </summary>
    public async Task<bool> PingAsync(int timeoutMilliseconds)
    {
        List<JsonRpc> connections;
        lock (_lock)
        {
            connections = _liveApps.Select(liveApp => liveApp.JsonRpc).ToList();
        }

        foreach (var jsonRpc in connections)
        {
            using var timeout = new CancellationTokenSource(timeoutMilliseconds);
            try
            {
                await jsonRpc.InvokeWithCancellationAsync(EmpowerUiMethods.Ping, null, timeout.Token).ConfigureAwait(false);
                return true;
            }
            catch (RemoteInvocationException)
            {
                return true;
            }
            catch (Exception e) when (e is OperationCanceledException or ConnectionLostException or ObjectDisposedException)
            {
                Log.Debug($"UI did not answer the ping: {e.Message}");
            }
        }

        return false;
    }

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Stops asking for shutdown when connections end; with killConnections also closes every UI
    /// connection, else they run on until the UI closes them.
    /// </summary>
    public void Dispose(bool killConnections)
    {
        List<(EmpowerLiveApp LiveApp, JsonRpc JsonRpc)> liveApps;
        lock (_lock)
        {
            _disposed = true;
            liveApps = killConnections ? _liveApps.ToList() : [];
        }

        foreach (var (liveApp, jsonRpc) in liveApps)
        {
            liveApp.Dispose();
            jsonRpc.Dispose();
        }
    }

    private async Task WatchConnectionAsync(EmpowerLiveApp liveApp, JsonRpc jsonRpc)
    {
        try
        {
            await jsonRpc.Completion.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Debug($"UI connection of live app {liveApp.Instance} ended: {e.Message}");
        }

        liveApp.Dispose();
        jsonRpc.Dispose();

        bool quit;
        lock (_lock)
        {
            _liveApps.Remove((liveApp, jsonRpc));
            quit = _quitOnConnectionLost && !_disposed && _liveApps.Count == 0;
        }

        Log.Info($"UI disconnected (live app {liveApp.Instance}).");
        if (quit)
        {
            Log.Info("Connection to the UI lost. Quitting.");
            _onShutdown();
        }
    }
}
