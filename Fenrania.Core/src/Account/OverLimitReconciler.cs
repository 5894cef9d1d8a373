/*
 * Decides each reconcile step for running servers measured against the allowed count. Only locally
 * sourced snapshots are enforced. A ban stops every server, while unlimited games or staying
 * within the cap clears any grace. Otherwise, going over the cap enters grace, then holds it until
 * the deadline, and finally keeps one server and stops the rest.
 */
namespace Fenrania.Core.Account;

public static class OverLimitReconciler
{
    public static ReconcileDecision Evaluate(
        EntitlementSnapshot snapshot, bool enforce,
        IReadOnlyList<RunningServer> running, int allowedConcurrent,
        OverLimitState state, DateTime nowUtc, int graceHours)
    {
        if (!enforce)
        {
            return state.Active ? new ReconcileDecision.ClearGrace() : (ReconcileDecision)new ReconcileDecision.None();
        }

        // Only locally sourced snapshots drive enforcement.
        if (snapshot.Source != EntitlementSource.Local)
        {
            return new ReconcileDecision.None();
        }

        if (snapshot.Banned)
        {
            return new ReconcileDecision.Ban(running.Select(r => r.Id).ToList());
        }

        if (snapshot.Effective.UnlimitedGames)
        {
            return state.Active ? new ReconcileDecision.ClearGrace() : (ReconcileDecision)new ReconcileDecision.None();
        }

        // Under the cap: clear any grace rather than enforce.
        if (running.Count <= allowedConcurrent)
        {
            return state.Active ? new ReconcileDecision.ClearGrace() : (ReconcileDecision)new ReconcileDecision.None();
        }

        if (!state.Active)
            return new ReconcileDecision.EnterGrace(nowUtc.AddHours(graceHours), OverLimitReason.PlusLapse);

        if (nowUtc < state.DeadlineUtc)
            return new ReconcileDecision.HoldGrace();

        // Use the chosen keep only if that server is still running; else recompute.
        var chosen = state.KeepServerId;
        // If the keep chosen earlier has since stopped, it is replaced by KeepSelector's choice
        // among the servers still running.
        var keep = (chosen != null && running.Any(r => r.Id == chosen))
            ? chosen
            : KeepSelector.Choose(running)!;
        var toStop = running.Select(r => r.Id).Where(id => id != keep).ToList();
        return new ReconcileDecision.Enforce(keep, toStop);
    }
}
