namespace Fenrania.Core.Account;

/// <summary>
/// The kind of account. The default (<see cref="None"/>, also named <see cref="Anonymous"/>) is signed out;
/// <see cref="Pro"/> and <see cref="Plus"/> are the short names the UI uses for <see cref="ProClient"/> and
/// <see cref="SignedInPlus"/>.
/// </summary>
public enum AccountKind
{
    None = 0,
    Anonymous = None,
    SignedIn,
    ProClient,
    Pro = ProClient,
    SignedInPlus,
    Plus = SignedInPlus,
}

/// <summary>Who is signed in and what their plan allows.</summary>
public sealed record AccountStatus(AccountKind Kind, string? Email, string? DisplayName, EntitlementSnapshot Snapshot,
    string? ProLicenseKey, DateTime? PlusRenewalUtc = null);
