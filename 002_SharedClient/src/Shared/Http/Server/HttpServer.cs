using System.Net;
using System.Net.Sockets;
using Shared.Debug;

namespace Shared.Http.Server;

/// <summary>
/// A small HTTP server on the loopback address that hands every request to one handler.
/// </summary>
public class HttpServer : IDisposable
{
    private readonly Func<HttpListenerContext, Task> _handleRequestAsync;
    private readonly HttpListener _listener = new();

    /// <param name="port">The port to listen on; 0 picks a free one.</param>
    public HttpServer(int port, Func<HttpListenerContext, Task> handleRequestAsync)
    {
        _handleRequestAsync = handleRequestAsync;
        // Port 0 asks FindFreePort for a free port, and the chosen port is kept in Port.
        Port = port == 0 ? FindFreePort() : port;
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    public int Port { get; }

    /// <summary>
    /// The address the server answers on, ending in a slash.
    /// </summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public void Start()
    {
        _listener.Start();
        // The accept loop runs in the background and is not awaited, so Start returns at once.
        _ = Task.Run(AcceptLoopAsync);
        Log.Debug($"HTTP server listening on {BaseUrl}");
    }

    public void Stop()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }
    }

    public void Dispose()
    {
        Stop();
        _listener.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // When the listener is stopped or closed, this call throws one of the caught
                // exceptions, and the loop ends quietly.
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            // Each request runs on its own task, so a slow handler does not hold up the requests
            // after it.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            await _handleRequestAsync(context).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn($"HTTP request '{context.Request.Url?.AbsolutePath}' failed: {e.Message}");
            // A failed handler's request is logged and answered with 500.
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
        }
        finally
        {
            // The response is closed whether or not the handler succeeded.
            context.Response.Close();
        }
    }

    private static int FindFreePort()
    {
        // Binding to port 0 lets the system pick a free port, and the probe is stopped before the
        // listener uses that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
