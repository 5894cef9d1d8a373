/*
 * Picks the server to keep: most players first, then earliest start, then lowest Id by ordinal
 * order; null if none run.
 */
namespace Fenrania.Core.Account;

public static class KeepSelector
{
    public static string? Choose(IReadOnlyList<RunningServer> running)
    {
        if (running.Count == 0) return null;
        return running
            .OrderByDescending(r => r.PlayerCount)
            .ThenBy(r => r.StartedUtc).ThenBy(r => r.Id, StringComparer.Ordinal)
            .First().Id;
    }
}
