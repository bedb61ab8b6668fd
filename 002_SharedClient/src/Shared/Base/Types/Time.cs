namespace Shared.Base.Types;

/// <summary>
/// Time as the client logic counts it.
/// </summary>
public class Time
{
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The wait before retry number attempt (from 1): one second, doubled for each further
    /// attempt, at most 30 seconds.
    /// </summary>
    public static TimeSpan ComputeBackoff(int attempt)
    {
        var seconds = Math.Pow(2, Math.Max(0, attempt - 1));
        return seconds >= MaxBackoff.TotalSeconds ? MaxBackoff : TimeSpan.FromSeconds(seconds);
    }
}
