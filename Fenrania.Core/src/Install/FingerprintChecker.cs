using System;
using System.Collections.Generic;
using System.IO;
using Fenrania.Core.Data;
using Fenrania.Core.Models;

namespace Fenrania.Core.Install;

public static class FingerprintChecker
{
    /// <summary>
    /// Öncü dosyalar profilin dataPath'leriyle aynı çözülüp varlık testiyle
    /// doğrulanır. InstallRoot-elemanı "serverExe ile aynı yol" ise
    /// ServerMissing, diğer eksikler Mismatch döner.
    /// </summary>
    public static FingerprintResult Check(InstallProfile profile, ServerEntry entry)
    {
        var missing = new List<string>();
        bool serverMissing = false;
        // Both sides are turned to forward slashes so "bin\\srv.exe" and "bin/srv.exe" compare
        // equal; the comparison still respects case.
        string exe = entry.ServerExe.Replace('\\', '/');

        foreach (DataPath path in profile.Fingerprint)
        {
            string abs = path.Resolve(entry);
            // A fingerprint entry may be a file or a folder, so either existing is enough.
            bool exists = File.Exists(abs) || Directory.Exists(abs);
            if (exists) continue;

            missing.Add(path.Rel);
            // Eksik dosya InstallRoot-altındaki sunucu exe'si ise sunucu bulunamadı.
            if (path.Root == DataRoot.Install &&
                path.Rel.Replace('\\', '/') == exe)
                serverMissing = true;
        }

        // An empty Fingerprint list always gives Ok.
        if (missing.Count == 0) return new FingerprintResult(FingerprintStatus.Ok);
        return new FingerprintResult(serverMissing ? FingerprintStatus.ServerMissing : FingerprintStatus.Mismatch);
    }
}
