namespace Fenrania.Core.Process;

/// <summary>
/// Turns a server's configured executable into the program actually started: a .jar runs under
/// Java, a .sh script under /bin/sh (off Windows); anything else runs as it is.
/// </summary>
public static class LaunchResolver
{
    public static (string Exe, string Args) Resolve(string installPath, string exePath, string args)
    {
        var full = Path.Combine(installPath, exePath);
        var ext = Path.GetExtension(full);
        if (ext.Equals(".jar", StringComparison.OrdinalIgnoreCase))
            return (JavaExe(), Join($"-jar \"{full}\"", args));
        if (ext.Equals(".sh", StringComparison.OrdinalIgnoreCase) && !OperatingSystem.IsWindows())
            return ("/bin/sh", Join($"\"{full}\"", args));
        return (full, args);
    }

    private static string Join(string head, string args) => string.IsNullOrWhiteSpace(args) ? head : head + " " + args;

    /// <summary>JAVA_HOME's java first, then the first on PATH; the bare name when neither has one.</summary>
    private static string JavaExe()
    {
        var name = OperatingSystem.IsWindows() ? "java.exe" : "java";
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        var dirs = (string.IsNullOrEmpty(home) ? [] : new[] { Path.Combine(home, "bin") })
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return dirs.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists) ?? name;
    }
}
