namespace Fenrania.Core.Account;

/// <summary>What the plan allows. Free allows nothing beyond one server at a time.</summary>
public sealed record EffectiveCaps(bool UnlimitedGames, bool MultiInstance, bool Mobile, bool CloudSupervisor)
{
    public static EffectiveCaps Free { get; } = new(false, false, false, false);
}

public enum PlusStatus { None, Active, PastDue, Canceled }

/// <summary>The Plus subscription as /entitlements reports it.</summary>
public sealed record PlusInfo(PlusStatus Status, DateTime? PeriodEnd, string? Price);

/// <summary>One answer of the /entitlements endpoint; <see cref="GraceJwt"/> is the offline copy to keep.</summary>
public sealed record Entitlements(bool OwnsPro, string? ProLicenseKey, PlusInfo Plus, EffectiveCaps Effective,
    string? GraceJwt, bool Banned);

/// <summary>Where a snapshot's caps came from: nothing known (signed out, or offline with no valid grace),
/// or resolved on this device from a live answer or the stored grace token.</summary>
public enum EntitlementSource { None, Local }

/// <summary>The entitlement every gate decision reads.</summary>
public sealed record EntitlementSnapshot(EffectiveCaps Effective, EntitlementSource Source, DateTime? GraceExpiresUtc,
    bool InAppPurchaseEligible, bool Banned = false)
{
    /// <summary>
    /// A live answer wins; without one (offline) the grace token's caps hold until its expiry; after that,
    /// or with neither, Free.
    /// </summary>
    public static EntitlementSnapshot Resolve(Entitlements? live, (EffectiveCaps Caps, DateTime ExpUtc)? grace, DateTime nowUtc)
    {
        if (live is not null)
            return new(live.Effective, EntitlementSource.Local, grace?.ExpUtc, InAppPurchaseEligible: !live.Banned, live.Banned);
        if (grace is { } g && nowUtc < g.ExpUtc)
            return new(g.Caps, EntitlementSource.Local, g.ExpUtc, InAppPurchaseEligible: false);
        return new(EffectiveCaps.Free, EntitlementSource.None, null, InAppPurchaseEligible: false);
    }
}
