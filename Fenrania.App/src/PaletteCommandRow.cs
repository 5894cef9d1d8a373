/*
 * Wraps a command definition as a palette row and forwards its title and category as read-only
 * properties.
 */
namespace Fenrania.App;

public sealed class PaletteCommandRow(Fenrania.Core.Commands.CommandDefinition command)
{
    public Fenrania.Core.Commands.CommandDefinition Command { get; } = command;

    public string Title => Command.Title;

    public string Category => Command.Category;
}
