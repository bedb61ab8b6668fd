namespace Shared.Debug;

/// <summary>
/// Raises events whose handlers return tasks: each handler in turn, each awaited before the next.
/// </summary>
public static class AsyncEvent
{
    public static async Task InvokeAsync(Func<Task>? handlers)
    {
        if (handlers == null) return;

        foreach (var handler in handlers.GetInvocationList().Cast<Func<Task>>())
        {
            await handler().ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T>(Func<T, Task>? handlers, T argument)
    {
        if (handlers == null) return;

        foreach (var handler in handlers.GetInvocationList().Cast<Func<T, Task>>())
        {
            await handler(argument).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True when a handler answered true, false when all answered false, null when there is no
    /// handler.
    /// </summary>
    public static async Task<bool?> InvokeAsync(Func<Task<bool>>? handlers)
    {
        if (handlers == null) return null;

        bool result = false;
        foreach (var handler in handlers.GetInvocationList().Cast<Func<Task<bool>>>())
        {
            result |= await handler().ConfigureAwait(false);
        }

        return result;
    }
}
