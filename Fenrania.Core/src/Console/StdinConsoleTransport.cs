namespace Fenrania.Core.Console;

/// <summary>Linux's stdin transport: hand the command line to the running process's standard input. No protocol and no response read —
/// the client's host library owns stdout/stderr and the log tail already surfaces their output, so the console reads as settled fire-and-forget.</summary>
public sealed class StdinConsoleTransport : IConsoleTransport, IDisposable
{
    private readonly Action<string> _sendLine;

    public StdinConsoleTransport(Action<string> sendLine) => _sendLine = sendLine;

    /// <summary>
    /// Success always has an empty body, because nothing is read back from the process.
    /// </summary>
    public Task<ConsoleResult> SendAsync(string command, CancellationToken ct = default)
    {
        try
        {
            // Any exception from the delegate, such as a closed process input, is caught and
            // returned as a failed result rather than thrown.
            _sendLine(command);
            return Task.FromResult(ConsoleResult.Pass(""));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ConsoleResult.Fail($"Console request failed: {ex.Message}"));
        }
    }

    public void Dispose()
    {
    }
}
