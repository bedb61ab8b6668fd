using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// Time as the client logic counts it: whole seconds since the program started.
/// </summary>
public class Time
{
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

    private static readonly DateTimeOffset StartedAt = DateTimeOffset.Now - SinceStart.Elapsed;

    public Time(long seconds)
    {
        Seconds = seconds;
    }

    /// <summary>
    /// Seconds since the program started.
    /// </summary>
    public long Seconds { get; }

    /// <summary>
    /// The current time in whole seconds since the program started; unaffected by clock changes.
    /// </summary>
    public static Time GetTimeInSecondsSinceStart()
    {
        return new Time((long)SinceStart.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// The wall-clock moment of this time.
    /// </summary>
    public DateTimeOffset ToDateTimeOffset()
    {
        return StartedAt.AddSeconds(Seconds);
    }

    public static Time operator +(Time time, TimePassed passed) => new(time.Seconds + passed.Seconds);

    public static TimePassed operator -(Time later, Time earlier) => new(later.Seconds - earlier.Seconds);

    public static bool operator >=(Time left, Time right) => left.Seconds >= right.Seconds;

    public static bool operator <=(Time left, Time right) => left.Seconds <= right.Seconds;

    public override string ToString() => Seconds.ToString();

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
