using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// An action whose answer is processed by a handler: submitting raises OnUserInputAsync,
/// cancelling raises OnCancelAsync.
/// </summary>
public abstract class ProcessingAction : UserAction
{
    public event Func<Task> OnUserInputAsync;

    public event Func<Task> OnCancelAsync;

    public ErrorMessage? LogoutErrorMessage { get; set; }

    /// <summary>
    /// Marks the action as processing, then hands the answer to the handler.
    /// </summary>
    public Task SubmitWithProcessingAsync()
    {
        Processing = true;
        return SubmitAsync();
    }

    public Task SubmitAsync()
    {
        return AsyncEvent.InvokeAsync(OnUserInputAsync);
    }

    public Task CancelAsync()
    {
        return AsyncEvent.InvokeAsync(OnCancelAsync);
    }
}
