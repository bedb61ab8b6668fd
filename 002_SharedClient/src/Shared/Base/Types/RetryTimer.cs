namespace Shared.Base.Types;

/// <summary>
/// Tells a periodic logic when its next pass is due: Inactive means due now, Normal means due once
/// the timeout has passed since the last restart.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        /// <summary>
        /// Timed out now; the next check passes at once.
        /// </summary>
        Inactive,

        /// <summary>
        /// Timed out when the timeout has passed since the timer was restarted.
        /// </summary>
        Normal
    }

    /// <summary>
    /// The moment the timer times out while its behaviour is Normal.
    /// </summary>
    private Time _expiresAt;

    /// <summary>
    /// A Normal timer first times out once the timeout has passed from now.
    /// </summary>
    public RetryTimer(TimePassed timeout, Behavior behavior)
    {
        Timeout = timeout;
        TimeoutBehavior = behavior;
        _expiresAt = Time.GetTimeInSecondsSinceStart() + timeout;
    }

    public Behavior TimeoutBehavior { get; set; }

    /// <summary>
    /// The wait after a restart.
    /// </summary>
    protected TimePassed Timeout { get; set; }

    public bool HasTimedOut(Time currentTime)
    {
        return TimeoutBehavior == Behavior.Inactive || currentTime >= _expiresAt;
    }

    /// <summary>
    /// Starts a new wait of the timeout from currentTime.
    /// </summary>
    public virtual void RestartTimer(Time currentTime, Behavior behavior = Behavior.Normal)
    {
        _expiresAt = currentTime + Timeout;
        TimeoutBehavior = behavior;
    }

    /// <summary>
    /// Makes the timer due now.
    /// </summary>
    public virtual void Reset()
    {
        _expiresAt = Time.GetTimeInSecondsSinceStart();
        TimeoutBehavior = Behavior.Normal;
    }

    /// <summary>
    /// Puts the moment the timer is due off by the given time.
    /// </summary>
    public void AddTimeoutBuffer(TimePassed buffer)
    {
        _expiresAt += buffer;
    }
}
