namespace Fenrania.Remote;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Identité de l'<c>EngineAdapter</c> auprès du Soft : nom de la machine et
/// identifiant stable de l'appareil.
/// </summary>
public static class RemoteIdentity
{
    public static string MachineName => System.Environment.MachineName;

    /// <summary>
    /// Identifiant stable de cet EngineAdapter, persisté dans le répertoire de
    /// données (<c>device.id</c>).
    /// Première exécution → GUID v4 généré puis écrit (écriture atomique
    /// temp+move) ; exécutions suivantes → relit à l'identique. En cas d'échec,
    /// retombe sur un identifiant déterministe de la machine.
    /// </summary>
    public static string DeviceId(string dataDir)
    {
        // Only a file holding a parseable GUID is reused; an empty or corrupt device.id is
        // silently replaced by a new identifier.
        var file = Path.Combine(dataDir, "device.id");
        try
        {
            if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var existing))
                return existing.ToString("D");

            var guid = Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(dataDir);
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, guid);
            // Writing to a temp file then moving means a crash mid-write never leaves a truncated
            // device.id that would fail to parse next run.
            File.Move(tmp, file, overwrite: true);   // écriture atomique
            return guid;
        }
        catch
        {
            // Any I/O failure still yields an identifier, so callers never get null or an
            // exception.
            return DeterministicFromMachine();        // repli : plus jamais « sans identité »
        }
    }

    private static string DeterministicFromMachine()
    {
        // MD5 gives exactly 16 bytes, the size the Guid constructor requires; the same machine
        // name always maps to the same id.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes("fenrania-device:" + System.Environment.MachineName));
        return new Guid(bytes).ToString("D");
    }
}
