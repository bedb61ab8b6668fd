namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A second factor that must be answered within a time, in seconds.
/// </summary>
public abstract class OtpSeedWithTimeout : IOtpSeed
{
    protected OtpSeedWithTimeout(int timeout)
    {
        Timeout = timeout;
    }

    public int Timeout { get; }
}
