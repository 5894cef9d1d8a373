namespace Fenrania.Core.Commands;

/// <summary>One entry of the command palette, matched by its title and shown under its category.</summary>
public record CommandDefinition(string Title, string Category);
