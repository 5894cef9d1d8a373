namespace Fenrania.App;

/// <summary>
/// A JSON message the store page and the mods-manager page post to the app (their "action" and
/// what it needs); fields an action doesn't use stay null.
/// </summary>
public sealed record ModsMessage
{
    public string? Action { get; init; }
    public string? Community { get; init; }
    public string? Text { get; init; }
    public string? Sort { get; init; }
    public string? Category { get; init; }
    public int? Page { get; init; }
    public string? FullName { get; init; }
    public string? Kind { get; init; }
}
