namespace Fenrania.Core.Console;

/// <summary>Sends one command to a server's console over whatever transport its <see cref="ConsoleTarget"/> names;
/// the transport is built per command and disposed after it, so no connection outlives a send.</summary>
public sealed class ServerConsole
{
    private readonly Func<ConsoleTarget, IConsoleTransport?> _transportFor;

    /// <param name="transportFor">Builds the transport for a target; null when there is none to reach (for stdin,
    /// a server this app isn't running).</param>
    public ServerConsole(Func<ConsoleTarget, IConsoleTransport?> transportFor) => _transportFor = transportFor;

    public async Task<ConsoleResult> SendAsync(ConsoleTarget target, string command, CancellationToken ct = default)
    {
        // A setup state is answered here with what the user must do, before any connection is tried.
        switch (target.Capability)
        {
            case ConsoleCapabilityKind.None: return ConsoleResult.Fail("This game's server has no console protocol.");
            case ConsoleCapabilityKind.SetupEnableInConfig: return ConsoleResult.Fail("RCON isn't enabled for this server — enable it first.");
            case ConsoleCapabilityKind.SetupTokenFromGame: return ConsoleResult.Fail("No API token is set for this server's console.");
        }
        var transport = _transportFor(target);
        if (transport is null) return ConsoleResult.Fail("The server isn't running.");
        try { return await transport.SendAsync(command, ct); }
        finally { (transport as IDisposable)?.Dispose(); }
    }
}
