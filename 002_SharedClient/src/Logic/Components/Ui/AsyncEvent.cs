namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// Runs the handlers of an async event one after the other.
/// </summary>
public static class AsyncEvent
{
    /// <summary>
    /// Awaits each handler in turn; with no handlers it completes at once.
    /// </summary>
    public static async Task InvokeAsync(Func<Task>? asyncEvent)
    {
        if (asyncEvent == null)
        {
            return;
        }

        foreach (var handler in asyncEvent.GetInvocationList().Cast<Func<Task>>())
        {
            await handler().ConfigureAwait(false);
        }
    }
}
