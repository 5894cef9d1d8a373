namespace Fenrania.Core.Storage;

using System;
using System.IO;
using System.Text;

/// <summary>
/// Advisory lock over a data directory, so that only ONE process (the desktop app *or*
/// Acme.Service) manages a given data dir at a time. Why this matters: <see cref="ServerStore"/>
/// rewrites its single JSON file in full on every Save(), and on Windows even a same-volume atomic
/// move can't reconcile two processes writing concurrently — the last writer silently drops the
/// other's changes. Hold this lock only for actual managing, never just to read.
/// </summary>
public sealed class DataDirLock : IDisposable
{
    private const string FileName = ".acme.lock";

    private readonly FileStream _handle;
    private bool _disposed;

    private DataDirLock(FileStream handle) => _handle = handle;

    /// <summary>
    /// Takes an exclusive hold on <paramref name="dataDir"/>. Throws
    /// <see cref="DataDirInUseException"/> when another process already holds it. The returned
    /// instance holds the lock until disposed (or the process exits — a crashed holder never
    /// leaves a permanent lock, because it's an OS file lock, not just a file).
    /// </summary>
    public static DataDirLock Acquire(string dataDir)
    {
        // Creating the folder first lets the lock be taken on a new, empty data directory.
        Directory.CreateDirectory(dataDir);
        string path = Path.Combine(dataDir, FileName);

        FileStream handle;
        try
        {
            // FileShare.Read keeps the file openable (to read the holder's banner) while exclusive. Off Windows,
            // .NET takes an exclusive OS lock only for FileShare.None (the banner then goes unread).
            handle = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, OperatingSystem.IsWindows() ? FileShare.Read : FileShare.None);
        }
        catch (IOException)
        {
            // Any IOException on open is reported as contention, including other causes.
            throw new DataDirInUseException(dataDir, TryReadHolder(path));
        }

        // Best-effort holder banner for the next contender's error message.
        try
        {
            string banner = $"pid={Environment.ProcessId} process={TryProcessName()} machine={Environment.MachineName} started={DateTime.UtcNow:o}";
            byte[] bytes = Encoding.UTF8.GetBytes(banner);
            // The banner is truncated first so a shorter banner leaves no tail from the previous
            // holder.
            handle.SetLength(0);
            handle.Write(bytes, 0, bytes.Length);
            handle.Flush();
        }
        catch { /* banner is diagnostic only — never worth failing the lock */ }

        return new DataDirLock(handle);
    }

    private static string? TryReadHolder(string path)
    {
        try
        {
            // Opened with FileShare.ReadWrite so reading is possible while another process holds
            // the file for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch { return null; }
    }

    private static string TryProcessName()
    {
        try { return System.Diagnostics.Process.GetCurrentProcess().ProcessName; }
        catch { return "unknown"; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The stream stays open for the lock's whole life; closing it is what releases the lock.
        try { _handle.Dispose(); } // releases the OS lock
        catch { /* nothing actionable at teardown */ }
    }
}

public sealed class DataDirInUseException : Exception
{
    public string DataDir { get; }
    public string? Holder { get; }

    public DataDirInUseException(string dataDir, string? holder)
        : base(BuildMessage(dataDir, holder))
    {
        DataDir = dataDir;
        Holder = holder;
    }

    private static string BuildMessage(string dataDir, string? holder)
    {
        // A blank or unreadable banner falls back to a message without holder details.
        if (!string.IsNullOrWhiteSpace(holder))
            return $"Another Fenrania process is already using '{dataDir}' ({holder.Trim()}). Only one process (the desktop app or the agent) can manage a given data directory at a time — stop it first.";
        return $"Another Fenrania process is already using '{dataDir}'. Only one process (the desktop app or the agent) can manage a given data directory at a time — stop the other process first.";
    }
}
