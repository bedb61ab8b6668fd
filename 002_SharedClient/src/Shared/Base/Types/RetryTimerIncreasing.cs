namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose wait doubles with each restart, from the minimum up to the maximum; a
/// reset brings it back to the minimum.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly TimePassed _minimum;
    private readonly TimePassed _maximum;

    public RetryTimerIncreasing(TimePassed minimum, TimePassed maximum, Behavior behavior) : base(minimum, behavior)
    {
        _minimum = minimum;
        _maximum = maximum;
    }

    public override void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        base.RestartTimer(currentTime, behavior);
        var next = Timeout * 2;
        Timeout = next > _maximum ? _maximum : next;
    }

    public override void Reset()
    {
        base.Reset();
        Timeout = _minimum;
    }
}
