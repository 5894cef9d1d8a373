namespace Fenrania.Core.Storage;

/// <summary>
/// Reads an optional API key/URL file sitting in the app's data folder — keeps secrets
/// out of this app's state file and out of the repo.
/// Returns null when the file doesn't exist or can't be read (the feature then just stays off).
/// </summary>
public static class ApiKeyStore
{
    public static string? Read(string fileName)
    {
        try
        {
            // The file is read from the default data folder, not from any custom data directory.
            string path = System.IO.Path.Combine(ServerStore.DefaultDataDir(), fileName);
            if (!System.IO.File.Exists(path)) return null;
            string value = System.IO.File.ReadAllText(path).Trim();
            // A file that is empty or only whitespace means the feature is off, just like a
            // missing file.
            return value.Length == 0 ? null : value;
        }
        catch { return null; }
    }
}
