using Shared.Base.Types;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.App;

/// <summary>
/// Runs the client logic: a loop that lets the setup and then the sessions do their work, tick by
/// tick, until it is asked to stop.
/// </summary>
public abstract class ApplicationContext : IAsyncDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);

    private readonly CancellationTokenSource _exit = new();
    private readonly object _exitLock = new();
    private readonly bool _exitOnShutdownRequest;
    private Task? _businessLogic;
    private string? _lastTickError;
    private bool _disposed;

    /// <param name="exitOnShutdownRequest">True to stop when a UI asks the client to quit.</param>
    protected ApplicationContext(LogicFactory logicFactory, bool exitOnShutdownRequest)
    {
        LogicFactory = logicFactory;
        _exitOnShutdownRequest = exitOnShutdownRequest;
    }

    protected LogicFactory LogicFactory { get; }

    /// <summary>
    /// Starts the loop; completes once it runs.
    /// </summary>
    protected Task StartBusinessLogic()
    {
        if (_businessLogic != null)
        {
            return Task.CompletedTask;
        }

        if (_exitOnShutdownRequest)
        {
            LogicFactory.StatusProvider.OnShutdown += RequestExit;
        }

        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _businessLogic = Task.Run(() => RunBusinessLogicAsync(started));
        return started.Task;
    }

    /// <summary>
    /// Completes when the loop has stopped.
    /// </summary>
    protected Task WaitForBusinessLogicThreadAsync()
    {
        return _businessLogic ?? Task.CompletedTask;
    }

    protected void RequestExit()
    {
        lock (_exitLock)
        {
            if (_disposed || _exit.IsCancellationRequested)
            {
                return;
            }

            Log.Info("Exit requested.");
            _exit.Cancel();
        }
    }

    public virtual async ValueTask DisposeAsync()
    {
        lock (_exitLock)
        {
            if (_disposed)
            {
                return;
            }
        }

        RequestExit();
        await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);

        if (_exitOnShutdownRequest)
        {
            LogicFactory.StatusProvider.OnShutdown -= RequestExit;
        }

        await LogicFactory.DisposeAsync().ConfigureAwait(false);

        lock (_exitLock)
        {
            _disposed = true;
        }

        _exit.Dispose();
    }

    private async Task RunBusinessLogicAsync(TaskCompletionSource started)
    {
        Log.Info("Business logic started.");
        started.SetResult();

        while (!_exit.IsCancellationRequested)
        {
            await TickAsync().ConfigureAwait(false);

            try
            {
                await Task.Delay(TickInterval, _exit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        Log.Info("Business logic stopped.");
    }

    /// <summary>
    /// The setup goes first, so that a profile it adds or selects is taken up by the sessions in
    /// the same tick. A failed tick is logged (once while it keeps failing the same way) and the
    /// loop goes on.
    /// </summary>
    private async Task TickAsync()
    {
        try
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();
            LogicFactory.StatusProvider.SetupLogic.Process(currentTime);
            await LogicFactory.SessionCollectionLogic.ProcessAsync(currentTime).ConfigureAwait(false);
            _lastTickError = null;
        }
        catch (Exception e)
        {
            var error = e.ToString();
            if (error != _lastTickError)
            {
                Log.Error($"Business logic tick failed: {error}");
                _lastTickError = error;
            }
        }
    }
}
