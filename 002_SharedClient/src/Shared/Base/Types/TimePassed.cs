/*
 * A span of whole seconds that adds, scales by an int and compares by its seconds.
 */
namespace Shared.Base.Types;

/// <summary>
/// A span of time in whole seconds.
/// </summary>
public readonly struct TimePassed
{
    public TimePassed(long seconds)
    {
        Seconds = seconds;
    }

    public long Seconds { get; }

    /// <summary>
    /// Lets an int count of seconds be used directly, so 30 becomes 30 seconds.
    /// </summary>
    public static implicit operator TimePassed(int seconds) => new(seconds);

    public static TimePassed operator +(TimePassed left, TimePassed right) => new(left.Seconds + right.Seconds);

    /// <summary>
    /// For example, 30 seconds times 2 gives 60.
    /// </summary>
    public static TimePassed operator *(TimePassed left, int factor) => new(left.Seconds * factor);

    public static bool operator <(TimePassed left, TimePassed right) => left.Seconds < right.Seconds;

    public static bool operator >(TimePassed left, TimePassed right) => left.Seconds > right.Seconds;

    public override string ToString() => Seconds.ToString();
}
