using System.Diagnostics;

namespace Evsatix.Tests;

/// <summary>
/// Polling for what a test waits on.
/// </summary>
internal static class Wait
{
    /// <summary>
    /// Polls every 100 ms until done; fails after 20 s, naming what it never saw.
    /// </summary>
    public static void Until(Func<bool> done, string what)
    {
        var stopwatch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(stopwatch.ElapsedMilliseconds < 20000, $"Never saw {what}.");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// The first attempt's result that is done, as Until waits for it.
    /// </summary>
    public static T Eventually<T>(Func<T> attempt, Func<T, bool> done)
    {
        var result = default(T)!;
        Until(() => done(result = attempt()), "the expected answer");
        return result;
    }

    /// <summary>
    /// Attempts every 200 ms until done or the seconds are up; the last result, done or not.
    /// </summary>
    public static T Latest<T>(Func<T> attempt, Func<T, bool> done, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var result = attempt();
        while (!done(result) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(200);
            result = attempt();
        }

        return result;
    }
}
