/*
 * Guesses which runtime prerequisites a server install needs, as short ids such as "java",
 * "xna40", "dotnet48", "vcredist" and "directx". Scan first checks for Java, then inspects a
 * primary executable plus top-level DLLs, at most twelve files of up to 64 MB each. A file with PE
 * metadata is judged by its assembly references; any other file is judged by searching its first 4
 * MB for runtime DLL names. Exceptions are swallowed throughout, so a problem yields fewer ids
 * rather than a throw.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Fenrania.Core.Detection;

public static class DependencyScanner
{
    /// <summary>
    /// The cap covers the whole list including the primary executable, so with a primary present at
    /// most 11 DLLs are added.
    /// </summary>
    private const int MaxFilesToInspect = 12;
    private const long MaxFileBytesToInspect = 64L * 1024 * 1024;
    /// <summary>
    /// Only this many leading bytes of a non-managed file are searched, so names stored later in a
    /// larger file are not seen.
    /// </summary>
    private const int NativeScanReadBytes = 4 * 1024 * 1024;
    private const long MaxScriptBytesToInspect = 1L * 1024 * 1024;

    public static IReadOnlyList<string> Scan(string installPath, string? serverExeRelative)
    {
        var found = new List<string>();
        // Add drops nulls and ids already present, ignoring case, so the result keeps first-seen
        // order with no duplicates.
        void Add(string? id)
        {
            if (id != null && !found.Contains(id, StringComparer.OrdinalIgnoreCase)) found.Add(id);
        }
        try
        {
            if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath))
                return Array.Empty<string>();
            foreach (var id in ScanForJava(installPath, serverExeRelative)) Add(id);
            foreach (var file in FilesToInspect(installPath, serverExeRelative))
                foreach (var id in ScanFile(file)) Add(id);
        }
        catch { }
        // Also reached after a swallowed exception, returning whatever ids were collected before
        // it.
        return found;
    }

    private static readonly string[] IgnoredExeNames =
        { "steamcmd", "steamerrorreporter", "crashhandler", "steamservice", "unins" };

    private static List<string> FilesToInspect(string installPath, string? serverExeRelative)
    {
        var list = new List<string>();
        string? primary = null;
        if (!string.IsNullOrWhiteSpace(serverExeRelative))
        {
            var resolved = Path.Combine(installPath, serverExeRelative);
            if (File.Exists(resolved)) primary = resolved;
        }
        // An explicit relative path is used only if the file exists; otherwise the top-level exe
        // is guessed.
        primary ??= PickLikelyServerExe(installPath);
        if (primary != null && IsSaneSizeToInspect(primary)) list.Add(primary);

        try
        {
            // DLLs are taken in case-insensitive name order, so the same folder always gives the
            // same subset; the primary is excluded so it is not scanned twice.
            var extras = Directory.EnumerateFiles(installPath, "*.dll", SearchOption.TopDirectoryOnly)
                .Where(f => primary == null || !string.Equals(f, primary, StringComparison.OrdinalIgnoreCase))
                .Where(IsSaneSizeToInspect)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(0, MaxFilesToInspect - list.Count));
            list.AddRange(extras);
        }
        catch { }
        return list;
    }

    private static string? PickLikelyServerExe(string installPath)
    {
        try
        {
            // Drops names starting with an ignored prefix, e.g. unins000.exe via "unins"; of the
            // rest, the first by name containing "server" wins, else the first overall.
            var exes = Directory.EnumerateFiles(installPath, "*.exe", SearchOption.TopDirectoryOnly)
                .Where(f => !IgnoredExeNames.Any(i => Path.GetFileName(f)!
                    .StartsWith(i, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return exes.FirstOrDefault(f => Path.GetFileName(f)!
                       .Contains("server", StringComparison.OrdinalIgnoreCase))
                   ?? exes.FirstOrDefault();
        }
        catch { return null; }
    }

    private static bool IsSaneSizeToInspect(string path)
    {
        try
        {
            var len = new FileInfo(path).Length;
            // Empty files and files over 64 MB are skipped.
            return len > 0 && len <= MaxFileBytesToInspect;
        }
        catch { return false; }
    }

    private static List<string> ScanFile(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            if (fs.Length == 0) return new List<string>();

            List<string>? managed = null;
            try
            {
                // LeaveOpen keeps fs usable for the native fallback after the PE reader is
                // disposed.
                using var pe = new PEReader(fs, PEStreamOptions.LeaveOpen);
                if (pe.HasMetadata) managed = ScanManagedAssembly(pe);
            }
            catch { }

            // A file with metadata is never also searched for native names, even when it yields no
            // ids; a non-PE file, or one without metadata, falls through.
            if (managed != null) return managed;

            // Rewinds because the PE reader may have moved the stream position.
            fs.Seek(0, SeekOrigin.Begin);
            return ScanNativeSignatures(fs);
        }
        catch { return new List<string>(); }
    }

    private static List<string> ScanManagedAssembly(PEReader pe)
    {
        var ids = new List<string>();
        MetadataReader reader;
        try { reader = pe.GetMetadataReader(); }
        catch { return ids; }
        foreach (var handle in reader.AssemblyReferences)
        {
            AssemblyReference asm;
            string name;
            try
            {
                asm = reader.GetAssemblyReference(handle);
                name = reader.GetString(asm.Name);
            }
            catch { continue; }

            var prereq = MapAssemblyReferenceToPrereq(name);
            if (prereq != null) ids.Add(prereq);
            // One reference can add both ids; repeats of "dotnet48" across references are removed
            // by Scan's Add.
            if (IsDotNetFrameworkReference(name, asm.Version)) ids.Add("dotnet48");
        }
        return ids;
    }

    internal static string? MapAssemblyReferenceToPrereq(string? assemblyReferenceName)
    {
        if (string.IsNullOrEmpty(assemblyReferenceName)) return null;
        // Any reference starting with Microsoft.Xna.Framework, e.g.
        // Microsoft.Xna.Framework.Graphics, maps to xna40 whatever its version.
        if (!assemblyReferenceName.StartsWith("Microsoft.Xna.Framework", StringComparison.OrdinalIgnoreCase))
            return null;
        return "xna40";
    }

    internal static bool IsDotNetFrameworkReference(string? assemblyReferenceName, Version version)
    {
        if (string.Equals(assemblyReferenceName, "mscorlib", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(assemblyReferenceName, "System", StringComparison.OrdinalIgnoreCase)
            && version.Major is >= 1 and <= 4) return true;
        return false;
    }

    private static List<string> ScanNativeSignatures(Stream stream)
    {
        // Read may return fewer bytes than asked, so the loop repeats until size bytes arrive or
        // the stream ends.
        var size = (int)Math.Min(stream.Length, NativeScanReadBytes);
        var buffer = new byte[size];
        int read = 0;
        while (read < size)
        {
            var n = stream.Read(buffer, read, size - read);
            if (n <= 0) break;
            read += n;
        }

        // Latin1 maps each byte to one char, so ASCII names anywhere in the bytes appear intact in
        // the string.
        var text = System.Text.Encoding.Latin1.GetString(buffer, 0, read);
        var ids = new List<string>();
        // Matches are case-insensitive substrings, so vcruntime140_1.dll also counts as
        // VCRUNTIME140.
        if (ContainsAny(text, "VCRUNTIME140", "MSVCP140")) ids.Add("vcredist");
        if (ContainsAny(text, "d3dx9_", "d3dcompiler_", "XAudio2", "xinput1_", "x3daudio")) ids.Add("directx");
        return ids;
    }

    private static bool ContainsAny(string haystack, params string[] needles) =>
        needles.Any(n => haystack.Contains(n, StringComparison.OrdinalIgnoreCase));

    private static List<string> ScanForJava(string installPath, string? serverExeRelative)
    {
        var ids = new List<string>();
        try
        {
            // Any .jar directly in the install folder marks java and skips the launcher check.
            bool HasJar() => Directory.EnumerateFiles(installPath, "*.jar", SearchOption.TopDirectoryOnly).Any();

            if (HasJar())
            {
                ids.Add("java");
                return ids;
            }
        }
        catch { }

        if (string.IsNullOrWhiteSpace(serverExeRelative)) return ids;

        var ext = Path.GetExtension(serverExeRelative);
        // Only .bat, .cmd or .sh launchers are read; a script of up to 1 MB counts if it mentions
        // "java" anywhere, ignoring case.
        if (!string.Equals(ext, ".bat", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(ext, ".cmd", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(ext, ".sh", StringComparison.OrdinalIgnoreCase)) return ids;

        try
        {
            var launcher = Path.Combine(installPath, serverExeRelative);
            if (!File.Exists(launcher)) return ids;
            var len = new FileInfo(launcher).Length;
            if (len > 0 && len <= MaxScriptBytesToInspect
                && File.ReadAllText(launcher).Contains("java", StringComparison.OrdinalIgnoreCase))
                ids.Add("java");
        }
        catch { }
        return ids;
    }
}
