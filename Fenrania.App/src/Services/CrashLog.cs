using Fenrania.Core.Storage;

namespace Fenrania.App.Services;

/// <summary>
/// Appends crashes and startup failures to crash.log in the data folder. It runs inside the
/// last-resort exception handlers and before any UI exists, so it must never throw.
/// </summary>
public static class CrashLog
{
    private static readonly object Gate = new();

    public static void Write(string context, Exception? ex)
    {
        try
        {
            var dir = ServerStore.DefaultDataDir();
            Directory.CreateDirectory(dir);
            // Handlers on several threads can fire at once; one writer at a time keeps entries whole.
            lock (Gate)
                File.AppendAllText(Path.Combine(dir, "crash.log"),
                    $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z] {context}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Nowhere left to report a failure to log; dropping it keeps the handler alive.
        }
    }
}
