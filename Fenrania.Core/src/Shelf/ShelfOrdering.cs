namespace Fenrania.Core.Shelf;

/// <summary>
/// Returns ids only; a duplicate id in the input appears twice in the output.
/// </summary>
public static class ShelfOrdering
{
    /// <summary>Running entries first, then most-recently-played (never-played sinks to the end), tie-broken by id.</summary>
    public static IReadOnlyList<string> Order(IReadOnlyList<ShelfEntry> entries) =>
        entries
            .OrderByDescending(e => e.IsRunning)
            .ThenByDescending(e => e.LastPlayedUtc ?? DateTime.MinValue)
            .ThenBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .Select(e => e.Id)
            .ToList();
}
