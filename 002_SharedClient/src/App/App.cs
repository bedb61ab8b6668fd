using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;

namespace Shared.Client.App;

/// <summary>
/// The client with a UI: the client logic, and the listener the UI connects to. Runs until the
/// UI asks to quit, the client shuts down or the listener loses its UI.
/// </summary>
public class App : ApplicationContext
{
    private static int _exceptionHandlerRegistered;

    private readonly IServiceListenerFactory _serviceListenerFactory;
    private IServiceListener? _serviceListener;

    public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory)
        : base(logicFactory, true)
    {
        _serviceListenerFactory = serviceListenerFactory;
    }

    /// <summary>
    /// Logs what no one caught before the process ends; registered once however often called.
    /// </summary>
    public static void RegisterAppExceptionHandler()
    {
        if (Interlocked.Exchange(ref _exceptionHandlerRegistered, 1) == 1)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Fatal($"Unhandled exception '{args.ExceptionObject}'");
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error($"Unobserved task exception '{args.Exception}'");
            args.SetObserved();
        };
    }

    public async Task RunUntilExit()
    {
        await StartBusinessLogic().ConfigureAwait(false);

        _serviceListener = _serviceListenerFactory.CreateServiceListener();
        _serviceListener.OnShutdown += RequestExit;
        _serviceListener.Start();

        await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
    }

    public override async ValueTask DisposeAsync()
    {
        if (_serviceListener != null)
        {
            _serviceListener.OnShutdown -= RequestExit;
            _serviceListener.Dispose();
            _serviceListener = null;
        }

        await base.DisposeAsync().ConfigureAwait(false);
    }
}
