namespace Fenrania.Core.Commands;

/// <summary>
/// Keeps commands in registration order with no de-duplication; registering the same command twice
/// lists it twice.
/// </summary>
public sealed class CommandRegistry
{
    private readonly List<CommandDefinition> _commands = new();
    /// <summary>
    /// A live view of the backing list, so Rebuild or Clear is visible through any reference
    /// already handed out.
    /// </summary>
    public IReadOnlyList<CommandDefinition> All => _commands;

    public void Register(CommandDefinition command) => _commands.Add(command);

    public void RegisterRange(IEnumerable<CommandDefinition> commands) => _commands.AddRange(commands);

    public void Clear() => _commands.Clear();

    /// <summary>Replaces every registered command. Used when the command set is built from live
    /// state (e.g. the saved-server list) rather than a fixed catalog set.</summary>
    public void Rebuild(IEnumerable<CommandDefinition> commands)
    {
        // Clear then AddRange on the same list means a failing enumeration leaves the registry
        // partly filled or empty.
        _commands.Clear();
        _commands.AddRange(commands);
    }
}
