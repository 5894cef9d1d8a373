namespace Fenrania.Core.Shelf;

/// <summary>What the library shelf orders a server by (see <see cref="ShelfOrdering.Order"/>).</summary>
public record ShelfEntry(string Id, bool IsRunning, DateTime? LastPlayedUtc);
