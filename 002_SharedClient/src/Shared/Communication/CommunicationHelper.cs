namespace Shared.Communication;

public static class CommunicationHelper
{
    /// <summary>
    /// How long a request waits for its answer unless the caller says otherwise.
    /// </summary>
    public const int DefaultTimeout = 30000;

    /// <summary>
    /// A token source that cancels after the given milliseconds (DefaultTimeout when 0); -1
    /// never cancels.
    /// </summary>
    public static CancellationTokenSource GetTimeoutTokenSource(int timeout = default)
    {
        return new CancellationTokenSource(timeout == default ? DefaultTimeout : timeout);
    }
}
