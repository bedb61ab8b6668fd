/*
 * Runs one login step for a single action object that the UI shows through the action center, and
 * reports the outcome through a TaskCompletionSource. StartAsync wires the action's input and
 * cancel events and waits. User input either finishes with Login or completes the task with
 * NeedsProcessing, after which ProcessAsync installs a fresh task source and runs the subclass's
 * HandleInputAsync. FinishAsync unsubscribes, cleans up, removes the request and completes the
 * task. AutoLoginAsync runs the same HandleInputAsync without user input while AutoLoginOngoing
 * holds back ordinary input requests.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler;

public abstract class LoginHandler<T> : ILoginHandler, IAsyncDisposable where T : class, ILoginAction, new()
{
    protected readonly IActionCenter ActionCenter;
    /// <summary>
    /// The one action instance reused for every request; its event subscriptions and error messages
    /// persist across StartAsync and ProcessAsync.
    /// </summary>
    private readonly T _consumerLoginAction;
    /// <summary>
    /// Completed by whichever of RequireProcessing or FinishAsync runs first; TrySetResult ignores
    /// later results until ProcessAsync installs a new source.
    /// </summary>
    private TaskCompletionSource<LoginHandlerResult> _taskSource;
    /// <summary>
    /// While true, RequestNewInputAsync drops every request not marked as authenticating.
    /// </summary>
    protected bool AutoLoginOngoing;

    protected LoginHandler(IActionCenter actionCenter)
    {
        ActionCenter = actionCenter;
        _consumerLoginAction = new T();
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();
    }

    public async Task<(bool, LoginHandlerResult?)> AutoLoginAsync(bool allowAutoLogin)
    {
        LoginHandlerResult? loginResult = null;
        if (!CanAutoLogin(allowAutoLogin))
        {
            Log.Debug("Autologin not possible");
            return (false, loginResult);
        }

        AutoLoginOngoing = true;

        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(true);
        await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);

        // Any exception from HandleInputAsync propagates to the caller before the flags below are
        // reset.
        await HandleInputAsync(_consumerLoginAction);
        AutoLoginOngoing = false;

        _consumerLoginAction.SetAutoLoginOngoingIfApplicable(false);

        // An unfinished task means the subclass neither finished nor asked for processing, so the
        // result falls back to Login with whatever error the action holds.
        if (_taskSource.Task.IsCompleted == false)
        {
            Log.Debug("Task could not complete on autologin");
            loginResult = new(LoginState.Login, _consumerLoginAction.ErrorMessage);
            return (false, loginResult);
        }

        try
        {
            loginResult = await _taskSource.Task;
            Log.Debug($"Task completed on autologin with next state '{loginResult.LoginState}'");
            // Only a final state counts as success: a finish with LoggingIn gives (true, result),
            // while RequireProcessing gives (false, result) with NeedsProcessing.
            return (loginResult.LoginState != LoginState.NeedsProcessing, loginResult);
        }
        catch (TaskCanceledException)
        {
            // operation canceled (this only happens at app exit)
            return (false, loginResult);
        }
    }

    public async Task<LoginHandlerResult> StartAsync()
    {
        await DefaultActionDataAsync(_consumerLoginAction).ConfigureAwait(false);
        _consumerLoginAction.OnUserInputAsync += HandleLoginActionInputAsync;
        _consumerLoginAction.OnCancelAsync += HandleLoginActionCancelAsync;
        // Requested after the events are wired so input coming back from the UI reaches the
        // handlers; during auto login this non-authenticating request is skipped.
        await RequestNewInputAsync(_consumerLoginAction).ConfigureAwait(false);

        // Clear the logout error message display
        _consumerLoginAction.LogoutErrorMessage = null;

        return await _taskSource.Task.ConfigureAwait(false);
    }

    public Task<LoginHandlerResult> StartAsync(ErrorMessage errorMessage, ErrorMessage? logoutErrorMessage = null)
    {
        Log.Info($"User input required for '{GetType().Name}'.");
        _consumerLoginAction.ErrorMessage = errorMessage;
        _consumerLoginAction.LogoutErrorMessage = logoutErrorMessage;
        return StartAsync();
    }

    public async Task<LoginHandlerResult> ProcessAsync()
    {
        RemoveErrorMessagesInternal(_consumerLoginAction);
        // A fresh source is needed because the previous one already holds NeedsProcessing;
        // awaiting it again would return that stale result at once.
        _taskSource = new TaskCompletionSource<LoginHandlerResult>();

        await HandleInputAsync(_consumerLoginAction);

        return await _taskSource.Task;
    }

    private async Task HandleLoginActionInputAsync()
    {
        // GoToLogin ends this handler with Login; any other input is marked authenticating and
        // handed back as NeedsProcessing through the awaited task.
        if (_consumerLoginAction.GoToLogin)
        {
            await FinishAsync(LoginState.Login).ConfigureAwait(false);
        }
        else
        {
            Log.Debug("Process new action data");
            await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
            RequireProcessing();
        }
    }

    protected void RequireProcessing()
    {
        _taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
    }

    private async Task HandleLoginActionCancelAsync()
    {
        Log.Debug("Process cancel for action");
        await RequestNewInputAsync(_consumerLoginAction, true).ConfigureAwait(false);
        await HandleCancelAsync(_consumerLoginAction).ConfigureAwait(false);
    }

    public virtual async ValueTask DisposeAsync()
    {
        // If the task has already completed, TrySetResult ignores Setup, and only the
        // unsubscription, cleanup and request removal run again.
        await FinishAsync(LoginState.Setup).ConfigureAwait(false);
    }

    protected Task FinishAsync(LoginState state)
    {
        return FinishAsync(new LoginHandlerResult(state));
    }

    protected async Task FinishAsync(LoginHandlerResult result)
    {
        Log.Debug($"Finish handler with new state '{result.LoginState}'");
        // Unsubscribing first stops further input or cancel events from reaching a handler that is
        // finishing.
        _consumerLoginAction.OnUserInputAsync -= HandleLoginActionInputAsync;
        _consumerLoginAction.OnCancelAsync -= HandleLoginActionCancelAsync;
        await CleanUpAsync(_consumerLoginAction).ConfigureAwait(false);
        await ActionCenter.RemoveRequestAsync(_consumerLoginAction, true).ConfigureAwait(false);

        // Don't wait for the UI to process the action center removal
        _taskSource.TrySetResult(result);
    }

    protected abstract bool CanAutoLogin(bool allowAutoLogin);

    protected abstract Task HandleInputAsync(T action);

    protected abstract Task HandleCancelAsync(T action);

    protected abstract Task DefaultActionDataAsync(T action);

    protected virtual Task CleanUpAsync(T action)
    {
        return Task.CompletedTask;
    }

    protected async Task RequestNewInputAsync(T action, bool authenticating = false)
    {
        // this is the case for consumer login (autostart) with provider that has immediate input request by user interface
        if (AutoLoginOngoing && !authenticating)
        {
            Log.Debug("No action data requested because autostart is ongoing");
            return;
        }

        Log.Debug($"Request new data for action '{action.PrintClassName()}'");

        // The flag travels with the action into the action center; true is also the only way past
        // the auto-login suppression above.
        action.Authenticating = authenticating;

        await ActionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    private void RemoveErrorMessagesInternal(T action)
    {
        // The base message is cleared before the subclass hook, so each ProcessAsync pass starts
        // without the previous error.
        action.ErrorMessage = null;
        RemoveErrorMessages(action);
    }

    protected abstract void RemoveErrorMessages(T action);
}

/// <summary>
/// Immutable outcome of a handler run: the next login state and an optional error to show with it.
/// </summary>
public class LoginHandlerResult(LoginState loginState, ErrorMessage? errorMessage = null)
{
    public LoginState LoginState { get; } = loginState;
    public ErrorMessage? ErrorMessage { get; } = errorMessage;
}
