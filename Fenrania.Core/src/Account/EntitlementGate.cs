/*
 * Decides whether a server may start: unless enforcement is off or the snapshot grants unlimited
 * games, starting while other servers run returns ConfirmSwap listing them instead of Allow.
 */
namespace Fenrania.Core.Account;

public class EntitlementGate
{
    private EntitlementSnapshot snapshot;
    private bool enforce;

    public EntitlementGate(EntitlementSnapshot snapshot, bool enforce)
    {
        this.snapshot = snapshot;
        this.enforce = enforce;
    }

    public bool AllowsConcurrentRun => !enforce || snapshot.Effective.UnlimitedGames;

    public StartDecision EvaluateStart(IReadOnlyList<string> currentlyRunningIds, string startingId)
    {
        var others = currentlyRunningIds.Where(id => id != startingId).ToList();
        if (!AllowsConcurrentRun && others.Any())
            return new StartDecision.ConfirmSwap(others);
        return new StartDecision.Allow();
    }
}
