using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Fenrania.Core.Steam
{
    public interface IProcessRunner
    {
        ProcessResult Run(string exePath, string arguments, string? workingDir = null);

        /// <summary>
        /// Default implementations ignore the callback and token, so a runner that only implements
        /// the basic Run gets no live output and no cancellation.
        /// </summary>
        public ProcessResult Run(string exePath, string arguments, string? workingDir,
            System.Action<string> onOutputLine) => Run(exePath, arguments, workingDir);

        public ProcessResult Run(string exePath, string arguments, string? workingDir,
            System.Action<string> onOutputLine, CancellationToken ct) =>
            Run(exePath, arguments, workingDir, onOutputLine);
    }

    public class ProcessRunner : IProcessRunner
    {
        public ProcessResult Run(string exePath, string arguments, string? workingDir = null)
        {
            var psi = MakePsi(exePath, arguments, workingDir);
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Both streams are drained concurrently before waiting; reading one after exit could
            // deadlock once the other's pipe buffer fills.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            p.WaitForExit();
            return new ProcessResult(p.ExitCode, stdout.GetAwaiter().GetResult(), stderr.GetAwaiter().GetResult());
        }

        public ProcessResult Run(string exePath, string arguments, string? workingDir, System.Action<string> onOutputLine)
            => Run(exePath, arguments, workingDir, onOutputLine, CancellationToken.None);

        // Streams stdout lines live (carriage returns treated as line breaks, so SteamCMD's in-place `\r` progress counter
        // ticks up instead of looking frozen) and tees the full text into ProcessResult.StdOut for parsers. A cancel request
        // kills the entire process tree (a bare Kill leaves SteamCMD's spawned children running).
        public ProcessResult Run(string exePath, string arguments, string? workingDir,
            System.Action<string> onOutputLine, CancellationToken ct)
        {
            // A null callback becomes a no-op so the streaming loop never has to check for it.
            onOutputLine ??= _ => { };
            // A request cancelled before the start never starts the process: killing one that has only just
            // been spawned can miss it, and it would then run to the end.
            if (ct.IsCancellationRequested) return new ProcessResult(-1, "", "");
            var psi = MakePsi(exePath, arguments, workingDir);
            using var p = System.Diagnostics.Process.Start(psi)!;
            using var ctReg = ct.Register(() =>
            {
                // Wrapped in try because the process can exit between the check and the kill.
                try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
            });
            // Stderr is drained in the background while stdout is read on this thread, so neither
            // pipe can block the child.
            var stderrTask = p.StandardError.ReadToEndAsync();
            var full = new StringBuilder();
            StreamSegments(p.StandardOutput, full, onOutputLine);
            p.WaitForExit();
            return new ProcessResult(p.ExitCode, full.ToString(), stderrTask.GetAwaiter().GetResult());
        }

        // Emits a segment at every `\r` or `\n` boundary (SteamCMD rewrites its progress line in place with `\r`); the full
        // text still accumulates via AppendLine (platform newline, matching ReadToEnd's line rejoin).
        internal static void StreamSegments(TextReader reader, StringBuilder full, System.Action<string> onSegment)
        {
            var seg = new StringBuilder();
            int ch;
            while ((ch = reader.Read()) != -1)
            {
                char c = (char)ch;
                if (c == '\n' || c == '\r')
                {
                    // Empty segments are dropped, so a CRLF pair or repeated line breaks never
                    // emit blank lines.
                    if (seg.Length > 0)
                    {
                        string line = seg.ToString();
                        full.AppendLine(line);
                        onSegment(line);
                        seg.Clear();
                    }
                }
                else seg.Append(c);
            }
            // Output that ends without a line break still has its last segment appended and
            // reported.
            if (seg.Length > 0)
            {
                string tail = seg.ToString();
                full.AppendLine(tail);
                onSegment(tail);
            }
        }

        private static ProcessStartInfo MakePsi(string exePath, string arguments, string? workingDir) => new ProcessStartInfo(exePath, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDir ?? System.IO.Path.GetDirectoryName(exePath) ?? "."
        };
    }
}
