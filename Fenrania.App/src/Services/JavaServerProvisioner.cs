namespace Fenrania.App.Services;

/// <summary>Writes the start script a Java server's entry launches (its ServerExe, e.g. start.bat).</summary>
public static class JavaServerProvisioner
{
    /// <summary>
    /// The script names <paramref name="javaExe"/> by full path, so the server runs on the runtime
    /// chosen for it rather than whichever java is first on PATH. It holds the whole command line,
    /// default arguments included.
    /// </summary>
    public static void WriteStartScript(string installPath, string javaExe, string serverFile, string serverExe, string defaultArgs)
    {
        var script = "@echo off\r\n"
            // The jar looks for its config and world beside itself.
            + "cd /d \"%~dp0\"\r\n"
            + $"\"{javaExe}\" -jar \"{serverFile}\" {defaultArgs}\r\n";
        File.WriteAllText(Path.Combine(installPath, serverExe), script);
    }
}
