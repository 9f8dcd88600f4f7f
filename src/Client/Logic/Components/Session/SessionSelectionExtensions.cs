namespace Shared.Client.Logic.Components.Session;

public static class SessionSelectionExtensions
{
    /// <summary>
    /// A session that became unavailable is passed over for this long.
    /// </summary>
    private static readonly TimeSpan UnavailableHoldOff = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Picks, by weight, one of the sessions of a group that is not the fallback (weight 0) and was
    /// not unavailable lately. When none is left, the fallback is taken, and without one the
    /// session that became unavailable first.
    /// </summary>
    public static async Task<ISessionLogic> SelectSessionLogicAsync(this List<ISessionLogic> sessions, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await Task.Yield();
        cancellationToken.ThrowIfCancellationRequested();
        if (sessions.Count == 1)
        {
            return sessions[0];
        }

        List<ISessionLogic> available = sessions
            .Where(s => s.Profile.Grouping?.Weight != 0 && now - s.UnavailableAt > UnavailableHoldOff)
            .ToList();
        if (available.Count > 0)
        {
            return available.SelectSessionLogicOnWeight(new Random());
        }

        return sessions.FirstOrDefault(s => s.Profile.Grouping?.Weight == 0)
               ?? sessions.MinBy(s => s.UnavailableAt);
    }

    /// <summary>
    /// A random pick in which each session's chance follows its weight; with no weight at all the
    /// first session is taken.
    /// </summary>
    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessions, Random random)
    {
        int total = sessions.Sum(s => s.Profile.Grouping?.Weight ?? 0);
        if (total <= 0)
        {
            return sessions.FirstOrDefault();
        }

        int pick = random.Next(total);
        foreach (ISessionLogic session in sessions)
        {
            pick -= session.Profile.Grouping?.Weight ?? 0;
            if (pick < 0)
            {
                return session;
            }
        }

        return sessions.Last();
    }
}
