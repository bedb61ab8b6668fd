using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Communication.Rpc;

/// <summary>
/// JSON-RPC client of the VPN driver: opens a text channel from the factory on Connect, answers the
/// driver's calls with the target's methods and sends the client's notifications and requests.
/// Transport failures come out as IOException, AggregateException or TaskCanceledException;
/// remote errors as RemoteInvocationException (inside an AggregateException for Notification and
/// Request).
/// </summary>
public class VpnRpc
{
    private const string ServiceName = "VPN driver";

    private readonly object _target;
    private readonly ITextCommunicationFactory _communicationFactory;
    private readonly object _lock = new();
    private ITextMessageCommunication? _communication;
    private JsonRpc? _jsonRpc;

    /// <summary>
    /// Raised when the driver side closes the connection or it breaks; not by Close.
    /// </summary>
    public event Action? OnDisconnected;

    public VpnRpc(object target, ITextCommunicationFactory communicationFactory)
    {
        _target = target;
        _communicationFactory = communicationFactory;
    }

    /// <summary>
    /// Opens a new connection, closing any previous one; a failure to reach the driver is an
    /// IOException.
    /// </summary>
    public void Connect()
    {
        Close();

        ITextMessageCommunication communication;
        try
        {
            communication = _communicationFactory.Create();
        }
        catch (Exception e) when (e is TimeoutException or UnauthorizedAccessException or InvalidOperationException)
        {
            throw new IOException($"Unable to connect to the {ServiceName}: {e.Message}", e);
        }

        var jsonRpc = JsonRpcFactory.CreateJsonRpc(communication, ServiceName, _target);
        jsonRpc.Disconnected += HandleDisconnected;
        lock (_lock)
        {
            _communication = communication;
            _jsonRpc = jsonRpc;
        }

        jsonRpc.StartListening();
    }

    /// <summary>
    /// Closes the connection without raising OnDisconnected.
    /// </summary>
    public void Close()
    {
        JsonRpc? jsonRpc;
        ITextMessageCommunication? communication;
        lock (_lock)
        {
            jsonRpc = _jsonRpc;
            communication = _communication;
            _jsonRpc = null;
            _communication = null;
        }

        if (jsonRpc != null)
        {
            jsonRpc.Disconnected -= HandleDisconnected;
            jsonRpc.Dispose();
        }

        communication?.Dispose();
    }

    /// <summary>
    /// Sends a notification; a parameter goes out as the only item of the params array, no
    /// parameter as no params.
    /// </summary>
    public void Notification(string method, object? parameter)
    {
        var jsonRpc = GetConnection();
        try
        {
            var task = parameter == null ? jsonRpc.NotifyAsync(method) : jsonRpc.NotifyAsync(method, parameter);
            task.Wait();
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException)
        {
            throw new IOException(e.Message, e);
        }
    }

    /// <summary>
    /// Sends a request and waits for its answer, at most timeoutMilliseconds when given. Remote
    /// errors and timeouts come out inside an AggregateException.
    /// </summary>
    public void Request(string method, object? parameter, int? timeoutMilliseconds)
    {
        var jsonRpc = GetConnection();
        using var tokenSource = timeoutMilliseconds.HasValue
            ? CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds.Value)
            : new CancellationTokenSource();
        var arguments = parameter == null ? Array.Empty<object?>() : new[] { parameter };
        try
        {
            jsonRpc.InvokeWithCancellationAsync(method, arguments, tokenSource.Token).Wait();
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException)
        {
            throw new IOException(e.Message, e);
        }
    }

    /// <summary>
    /// Sends a request with the given positional parameters and returns its result; remote errors
    /// come out as RemoteInvocationException.
    /// </summary>
    public T Request<T>(string method, object?[]? parameters)
    {
        var jsonRpc = GetConnection();
        using var tokenSource = CommunicationHelper.GetTimeoutTokenSource();
        try
        {
            return jsonRpc.InvokeWithCancellationAsync<T>(method, parameters ?? Array.Empty<object?>(), tokenSource.Token)
                .GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException)
        {
            throw new IOException(e.Message, e);
        }
    }

    private JsonRpc GetConnection()
    {
        lock (_lock)
        {
            return _jsonRpc ?? throw new IOException($"Not connected to the {ServiceName}.");
        }
    }

    private void HandleDisconnected(object? sender, JsonRpcDisconnectedEventArgs e)
    {
        lock (_lock)
        {
            if (!ReferenceEquals(sender, _jsonRpc))
            {
                return;
            }
        }

        Log.Debug($"Connection to the {ServiceName} lost: {e.Description}");
        OnDisconnected?.Invoke();
    }
}
