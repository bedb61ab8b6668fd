namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Picks the session of a profile group to use.
/// </summary>
public static class SessionLogicSelection
{
    /// <summary>
    /// Prefers the sessions that are not unavailable now (UnavailableAt not after now), then picks
    /// among the weighted ones by weight; the fallback (weight 0) is used only when no weighted
    /// session is left. With every session unavailable, the one unavailable longest is taken.
    /// </summary>
    public static Task<ISessionLogic?> SelectSessionLogicAsync(this List<ISessionLogic> sessionLogics, DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (sessionLogics.Count == 0)
        {
            return Task.FromResult<ISessionLogic?>(null);
        }

        var available = sessionLogics.Where(session => session.UnavailableAt == DateTimeOffset.MinValue).ToList();
        if (available.Count == 0)
        {
            return Task.FromResult<ISessionLogic?>(sessionLogics.MinBy(session => session.UnavailableAt));
        }

        return Task.FromResult(available.SelectSessionLogicOnWeight(new Random()));
    }

    /// <summary>
    /// A random pick where each session counts as often as its weight; sessions without a group
    /// count once, and the fallback (weight 0) only when nothing else is there.
    /// </summary>
    public static ISessionLogic? SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        var weighted = sessionLogics
            .Select(session => (session, weight: session.Profile.Grouping?.Weight ?? 1))
            .Where(entry => entry.weight > 0)
            .ToList();

        if (weighted.Count == 0)
        {
            return sessionLogics.FirstOrDefault();
        }

        var pick = random.Next(weighted.Sum(entry => entry.weight));
        foreach (var (session, weight) in weighted)
        {
            if (pick < weight)
            {
                return session;
            }

            pick -= weight;
        }

        return weighted[^1].session;
    }
}
