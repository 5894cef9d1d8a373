namespace Fenrania.Core.Account;

/// <summary>A running server as over-limit enforcement sees it.</summary>
public sealed record RunningServer(string Id, int PlayerCount, DateTime StartedUtc);

public enum OverLimitReason { None, PlusLapse }

/// <summary>The persisted grace period: while <see cref="Active"/>, extra servers run until <see cref="DeadlineUtc"/>.</summary>
public sealed record OverLimitState(bool Active, DateTime DeadlineUtc, string? KeepServerId, OverLimitReason Reason)
{
    public static OverLimitState Inactive { get; } = new(false, default, null, OverLimitReason.None);
}

/// <summary>What the over-limit reconciler wants done.</summary>
public abstract record ReconcileDecision
{
    public sealed record None : ReconcileDecision;
    public sealed record ClearGrace : ReconcileDecision;
    public sealed record HoldGrace : ReconcileDecision;
    public sealed record EnterGrace(DateTime DeadlineUtc, OverLimitReason Reason) : ReconcileDecision;
    public sealed record Enforce(string KeepId, IReadOnlyList<string> StopIds) : ReconcileDecision;
    public sealed record Ban(IReadOnlyList<string> StopIds) : ReconcileDecision;
}

/// <summary>Whether a server may start now, or only after the others running are stopped.</summary>
public abstract record StartDecision
{
    public sealed record Allow : StartDecision;
    public sealed record ConfirmSwap(IReadOnlyList<string> RunningIds) : StartDecision;
}
