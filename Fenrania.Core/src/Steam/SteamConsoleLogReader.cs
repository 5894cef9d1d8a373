namespace Fenrania.Core.Steam;

/// <summary>
/// Tails the steamcmd <c>logs/console-*.txt</c> log: returns the COMPLETE lines appended since the last call, joined across
/// calls to handle mid-write reads and to survive a fresh file (e.g. after a steamcmd self-update, which starts a new log).
/// </summary>
public sealed class SteamConsoleLogReader
{
    /// <summary>
    /// Byte offset just past the last complete line returned; it only moves forward except on a
    /// reset.
    /// </summary>
    private long _pos;

    /// <param name="startOffset">Byte offset to begin reading from — pass a pre-run <see cref="LengthOf"/> snapshot to skip
    /// what was already logged before this session's run started.</param>
    public SteamConsoleLogReader(long startOffset = 0) => _pos = Math.Max(0, startOffset);

    /// <summary>Current byte length of <paramref name="path"/>, or 0 if it doesn't exist yet.</summary>
    public static long LengthOf(string path)
    {
        // Any I/O error counts as an empty log, so a failing snapshot just means reading from the
        // start.
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; } catch { return 0; }
    }

    /// <summary>Complete new lines since the last call (a partial trailing line is held until it's complete).</summary>
    public IReadOnlyList<string> ReadNewLines(string path)
    {
        try
        {
            if (!File.Exists(path)) return Array.Empty<string>();
            var len = new FileInfo(path).Length;
            // A shorter file means it was replaced, so reading restarts at byte 0.
            if (len < _pos) _pos = 0; // fresh file after a steamcmd self-update
            if (len <= _pos) return Array.Empty<string>();
            // ReadWrite sharing lets steamcmd keep appending while the file is read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            fs.Seek(_pos, SeekOrigin.Begin);
            var buf = new byte[len - _pos];
            var n = 0;
            while (n < buf.Length)
            {
                var read = fs.Read(buf, n, buf.Length - n);
                // The file may shrink between the length check and the read; keep whatever bytes
                // arrived.
                if (read == 0) break;
                n += read;
            }
            var chunk = System.Text.Encoding.UTF8.GetString(buf, 0, n);
            var lastNl = chunk.LastIndexOf('\n');
            // _pos is left unchanged so the partial line is read again, in full, once its newline
            // lands.
            if (lastNl < 0) return Array.Empty<string>(); // no complete line yet — re-read next call
            var complete = chunk[..(lastNl + 1)];
            // The offset advances by the UTF-8 byte count of the complete lines, not their char
            // count; e.g. "é\n" is 2 chars but 3 bytes.
            _pos += System.Text.Encoding.UTF8.GetByteCount(complete);
            // CRLF endings are normalised and blank lines dropped.
            return complete.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }
        catch
        {
            // Any read error yields nothing and keeps the offset, so the next poll retries.
            return Array.Empty<string>();
        }
    }
}
