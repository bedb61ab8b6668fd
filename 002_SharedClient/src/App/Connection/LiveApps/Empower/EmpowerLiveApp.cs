using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// One UI connection's side of the client: the JSON-RPC target the UI calls, and the
/// notifications the status provider raises, sent to that UI.
/// </summary>
public sealed class EmpowerLiveApp : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private StreamJsonRpc.JsonRpc? _jsonRpc;
    private bool _attached;

    public EmpowerLiveApp(StatusProvider statusProvider, bool isWeb)
    {
        _statusProvider = statusProvider;
        Instance = Guid.NewGuid();
        RpcService = new EmpowerRpcService(statusProvider, new EmpowerIncomingContractLogic(statusProvider), isWeb, Instance);
    }

    /// <summary>
    /// Tells this UI apart from others, so that a login page goes to the UI that asked for it.
    /// </summary>
    public Guid Instance { get; }

    /// <summary>
    /// The object whose public methods the UI calls.
    /// </summary>
    public EmpowerRpcService RpcService { get; }

    /// <summary>
    /// Starts sending the status provider's notifications over the connection.
    /// </summary>
    public void Attach(StreamJsonRpc.JsonRpc jsonRpc)
    {
        _jsonRpc = jsonRpc;
        _attached = true;

        _statusProvider.OnSendCurrentState += SendCurrentState;
        _statusProvider.OnSendSamlLink += SendSamlLink;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnShutdown += SendShutdown;
        _statusProvider.OnCleanUpState += SendCleanUpState;
        _statusProvider.OnWebStatusUpdated += SendWebStatus;
    }

    public void Dispose()
    {
        if (!_attached)
        {
            return;
        }

        _attached = false;
        _statusProvider.OnSendCurrentState -= SendCurrentState;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnShutdown -= SendShutdown;
        _statusProvider.OnCleanUpState -= SendCleanUpState;
        _statusProvider.OnWebStatusUpdated -= SendWebStatus;
    }

    private void SendCurrentState()
    {
        CurrentStateView state;
        try
        {
            state = CurrentStateView.From(_statusProvider);
        }
        catch (Exception e)
        {
            Log.Warn($"Could not read the state for the UI: {e}");
            return;
        }

        Notify(EmpowerUiMethods.CurrentState, state);
    }

    /// <summary>
    /// A link for another UI is not sent; one for no UI in particular reaches this UI only when it
    /// is the status provider's first subscriber, as the status provider decides.
    /// </summary>
    private void SendSamlLink(string url, Guid? instance)
    {
        if (instance != null && instance != Instance)
        {
            return;
        }

        Notify(EmpowerUiMethods.SamlLink, new { url });
    }

    private void SendWeblink(string url)
    {
        Notify(EmpowerUiMethods.Weblink, new { url });
    }

    private void SendStoredSettings(string blob)
    {
        Notify(EmpowerUiMethods.StoredSettings, new { blob });
    }

    private void SendShutdown()
    {
        Notify(EmpowerUiMethods.Shutdown, null);
    }

    private void SendCleanUpState()
    {
        Notify(EmpowerUiMethods.CleanUpState, null);
    }

    private void SendWebStatus()
    {
        Notify(EmpowerUiMethods.WebStatus, CurrentStateView.ToPart(_statusProvider.SessionDetailsHandler.SessionDetails));
    }

    /// <summary>
    /// Sent in the background; a notification that cannot be sent, as when the UI has gone, is
    /// only logged.
    /// </summary>
    private void Notify(string method, object? argument)
    {
        var jsonRpc = _jsonRpc;
        if (jsonRpc == null || !_attached)
        {
            return;
        }

        _ = NotifyAsync(jsonRpc, method, argument);
    }

    private static async Task NotifyAsync(StreamJsonRpc.JsonRpc jsonRpc, string method, object? argument)
    {
        try
        {
            await jsonRpc.NotifyWithParameterObjectAsync(method, argument).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Debug($"Notification '{method}' not sent to the UI: {e.Message}");
        }
    }
}
