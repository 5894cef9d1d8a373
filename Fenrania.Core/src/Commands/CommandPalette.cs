namespace Fenrania.Core.Commands;

/// <summary>
/// Pure ranking logic for the command palette — no UI, no Avalonia, no registry coupling.
/// </summary>
public static class CommandPalette
{
    /// <summary>
    /// Returns the commands that match <paramref name="query"/>, ranked best first. An empty or
    /// whitespace query returns <paramref name="commands"/> unchanged, so the palette can show its
    /// full list before the user has typed anything. Ties keep the input order, giving a stable
    /// ranking for tests.
    /// </summary>
    public static IReadOnlyList<CommandDefinition> Search(IReadOnlyList<CommandDefinition> commands, string query)
    {
        // The same list instance comes back, not a copy, so callers see later changes to it.
        if (string.IsNullOrWhiteSpace(query))
            return commands;

        // OrderByDescending is a stable sort, which is what keeps ties in input order; titles with
        // no match are dropped.
        return commands
            .Select(c => (Command: c, Score: FuzzyMatcher.Score(query, c.Title)))
            .Where(x => x.Score is not null)
            .OrderByDescending(x => x.Score!.Value)
            .Select(x => x.Command)
            .ToList();
    }
}
