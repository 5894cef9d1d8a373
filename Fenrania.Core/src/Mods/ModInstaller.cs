/*
 * Installs, replaces, enables, disables and uninstalls server mods and the BepInEx loader pack by
 * moving files between a mods folder, a sibling `<base>_disabled` holding folder and temporary
 * folders. Zip installs are sorted by `ModContentClassifier` into a target folder, then either
 * extracted into a per-mod subfolder or flattened by file name. The relative paths of the
 * extracted files are recorded in the `ModManifest` entry, and `SetEnabled` and `Uninstall` later
 * move or delete exactly those recorded files. Entries with no recorded files fall back to moving
 * or deleting the whole `<modsDir>/<name>` folder. The manifest is written only after the file
 * operations succeed, except in the rollback path of `ReplaceInstallFromZip`.
 */
using System.IO.Compression;
using Fenrania.Core.Storage;

namespace Fenrania.Core.Mods;

public sealed class ModInstaller
{
    /// <summary>
    /// Only these top-level names from a loader pack are copied into the server folder, compared
    /// without regard to case. Any other file or folder beside `winhttp.dll` in the pack is
    /// ignored.
    /// </summary>
    private static readonly HashSet<string> AllowedTopLevelPayloadEntries = new(StringComparer.OrdinalIgnoreCase)
    {
        "winhttp.dll",
        "doorstop_config.ini",
        ".doorstop_version",
        "doorstop_libs",
        "dotnet",
        "BepInEx"
    };

    /// <summary>
    /// A flattened install extracts only entries whose extension is in this set. Every other
    /// extension is skipped, and `.exe` is handled separately.
    /// </summary>
    private static readonly HashSet<string> FlattenedSafeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".dll",
        ".pak",
        ".ucas",
        ".utoc"
    };

    /// <summary>
    /// Reports the loader as present when both `winhttp.dll` and a `BepInEx` folder exist directly
    /// in `serverDir`. Any exception from the path or file checks yields false instead of
    /// propagating.
    /// </summary>
    public bool IsLoaderInstalled(string serverDir, ModLoaderKind loader)
    {
        // When no loader is required, the requirement counts as already met.
        if (loader == ModLoaderKind.None)
        {
            return true;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(serverDir))
            {
                return false;
            }

            return File.Exists(Path.Combine(serverDir, "winhttp.dll"))
                   && Directory.Exists(Path.Combine(serverDir, "BepInEx"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false instead of throwing for bad arguments, a pack without `winhttp.dll`, or any
    /// extraction or copy error. The extracted pack lives in a unique temporary folder, which the
    /// `finally` block removes on every path.
    /// </summary>
    public bool InstallLoaderPack(string serverDir, string packZipPath)
    {
        if (string.IsNullOrWhiteSpace(serverDir) || string.IsNullOrWhiteSpace(packZipPath) || !File.Exists(packZipPath))
        {
            return false;
        }

        var tempDir = Path.Combine(Path.GetTempPath(), "Fenrania", "bepinex-pack", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tempDir);
            System.IO.Compression.ZipFile.ExtractToDirectory(packZipPath, tempDir);

            // The first `winhttp.dll` found at any depth marks the payload root, so a pack whose
            // files sit inside a wrapper folder still installs. For example,
            // `pack/BepInEx-x64/winhttp.dll` makes `BepInEx-x64` the source folder.
            var stampFile = Directory.EnumerateFiles(tempDir, "winhttp.dll", SearchOption.AllDirectories).FirstOrDefault();
            if (stampFile is null)
            {
                return false;
            }

            var sourceDir = Path.GetDirectoryName(stampFile);
            if (string.IsNullOrEmpty(sourceDir))
            {
                return false;
            }

            Directory.CreateDirectory(serverDir);
            CopyAllowlistedPayload(sourceDir, serverDir);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, recursive: true);
                }
            }
            catch
            {
                // Best-effort temp cleanup.
            }
        }
    }

    /// <summary>
    /// Looks only at the immediate children of `sourceDir`. Allowlisted files are overwritten in
    /// place, and allowlisted folders are handed whole to `DirectoryCopy.MergeInto`.
    /// </summary>
    private static void CopyAllowlistedPayload(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var name = Path.GetFileName(file);
            if (AllowedTopLevelPayloadEntries.Contains(name))
            {
                File.Copy(file, Path.Combine(destDir, name), overwrite: true);
            }
        }
        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var name = Path.GetFileName(dir);
            if (AllowedTopLevelPayloadEntries.Contains(name))
            {
                DirectoryCopy.MergeInto(dir, Path.Combine(destDir, name));
            }
        }
    }

    private static string SafeModDir(string baseDir, string name) => ModPathSafety.SafeModDir(baseDir, name);

    /// <summary>
    /// Removes folders depth-first, so a parent holding only empty subfolders is removed after
    /// them. Any I/O error stops the pruning of that branch without being reported.
    /// </summary>
    private static void PruneEmptyDirs(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }

        try
        {
            foreach (var sub in Directory.GetDirectories(dir))
            {
                PruneEmptyDirs(sub);
            }

            if (!Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Plain string concatenation, so `C:\srv\Mods` becomes `C:\srv\Mods_disabled`, a sibling of
    /// the base folder rather than a child of it.
    /// </summary>
    private static string DisabledRoot(string modsDir) => modsDir + "_disabled";

    /// <summary>
    /// The argument checks throw their own exception types. Failures while reading or extracting
    /// are wrapped in `InvalidOperationException`. The manifest entry, always marked enabled, is
    /// written only after extraction succeeds.
    /// </summary>
    public void InstallFromZip(ModInstallContext targets, string name, string version, string zipPath, ModManifest manifest,
        string serverId, string origin, string displayName = "", ModSourceKind? source = null, string packageUrl = "", string iconUrl = "",
        string description = "", string author = "", long downloads = 0, int rating = 0)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Mod name is required.", nameof(name));
        }
        if (string.IsNullOrWhiteSpace(zipPath) || !System.IO.File.Exists(zipPath))
        {
            throw new FileNotFoundException("Mod zip not found.", zipPath);
        }

        ModClassification classification;
        string installRoot;
        try
        {
            // The archive is opened only to list entry names for classification, and the `using`
            // disposes it before extraction reopens the file.
            using var peek = ZipFile.OpenRead(zipPath);
            classification = ModContentClassifier.Classify(peek.Entries.Select(e => e.FullName).ToList());
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to read mod '" + name + "': " + ex.Message, ex);
        }

        // Each layout falls back to `GenericModsDir` when its specific target folder is null, so
        // `installRoot` is never taken from an unset layout folder.
        installRoot = classification.Layout switch
        {
            ModLayout.ProxyDll => targets.BinariesDir ?? targets.GenericModsDir,
            ModLayout.Pak => targets.PakModsDir ?? targets.GenericModsDir,
            ModLayout.UE4SS => targets.Ue4ssModsDir ?? targets.GenericModsDir,
            _ => targets.GenericModsDir,
        };

        List<string> installedFiles;
        try
        {
            Directory.CreateDirectory(installRoot);

            if (classification.Flatten)
            {
                installedFiles = ExtractFlattened(zipPath, installRoot);
            }
            else
            {
                // A fresh per-mod folder replaces any existing one, so files left by an earlier
                // version do not stay mixed in with the new payload.
                var destDir = SafeModDir(installRoot, name);
                if (Directory.Exists(destDir))
                {
                    Directory.Delete(destDir, recursive: true);
                }
                Directory.CreateDirectory(destDir);
                ZipFile.ExtractToDirectory(zipPath, destDir, overwriteFiles: true);

                // Recorded relative to the install base (the `Mods` folder this payload went to) - NOT the mod's own `{name}` folder - so
                // `Uninstall`/`SetEnabled` see the whole on-disk record, which lives one folder further down than the base itself.
                var safeName = Path.GetFileName(destDir);
                installedFiles = Directory.EnumerateFiles(destDir, "*", SearchOption.AllDirectories)
                    .Select(f => Path.Combine(safeName, Path.GetRelativePath(destDir, f)))
                    .ToList();
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to install mod '" + name + "': " + ex.Message, ex);
        }

        // The installed files are stored relative to `installRoot`. Flattened installs record bare
        // file names, and folder installs record `<name>/...` paths.
        manifest.Upsert(serverId, new InstalledMod(name, version, true, origin, installRoot, installedFiles, displayName, source, packageUrl, iconUrl, description, author, downloads, rating));
    }

    // Backs up the mod's recorded on-disk files (live or disabled), runs a fresh InstallFromZip, and restores the backed-up files and the
    // previous manifest entry only if that install throws. Aborts if the backup step itself fails - better to keep the current install than half-update.
    public void ReplaceInstallFromZip(ModInstallContext targets, string name, string version, string zipPath, ModManifest manifest,
        string serverId, string origin, string displayName = "", ModSourceKind? source = null, string packageUrl = "", string iconUrl = "",
        string description = "", string author = "", long downloads = 0, int rating = 0)
    {
        // With no existing manifest entry there is nothing to back up, so this is a plain install.
        var previous = manifest.Read(serverId).FirstOrDefault(m => m.FullName == name);
        if (previous is null)
        {
            InstallFromZip(targets, name, version, zipPath, manifest, serverId, origin, displayName, source, packageUrl, iconUrl, description, author, downloads, rating);
            return;
        }

        var priorState = previous.Enabled;
        var backupDir = Path.Combine(Path.GetTempPath(), "Fenrania", "mod-update-backup", Guid.NewGuid().ToString("N"));
        List<(string BackupPath, string OrigPath)> moved;
        try
        {
            // The previous files are moved, not copied, into the backup folder, so the fresh
            // install starts without them. The list returned pairs each backup path with its
            // original path for a rollback.
            moved = BackUpOwnedFiles(previous, backupDir);
        }
        catch (Exception ex)
        {
            try
            {
                if (Directory.Exists(backupDir))
                {
                    Directory.Delete(backupDir, recursive: true);
                }
            }
            catch
            {
            }

            throw new InvalidOperationException("Update failed — kept your installed version.", ex);
        }

        var restored = false;
        try
        {
            // `InstallFromZip` records the new entry as enabled. A mod that was disabled before is
            // therefore disabled again through the recorded-files path of `SetEnabled`, using the
            // new install base.
            InstallFromZip(targets, name, version, zipPath, manifest, serverId, origin, displayName, source, packageUrl, iconUrl, description, author, downloads, rating);
            if (!priorState)
            {
                var newInstall = manifest.Read(serverId).FirstOrDefault(m => m.FullName == name);
                var holding = newInstall?.InstallBaseDir ?? targets.GenericModsDir;
                SetEnabled(holding, name, false, manifest, serverId);
            }
        }
        catch (Exception ex)
        {
            // Rollback moves the backed-up files back over any same-named new files and rewrites
            // the previous manifest entry. The error message shows whether every file came back.
            restored = RestoreBackedUpFiles(moved);
            manifest.Upsert(serverId, previous);
            try
            {
                if (Directory.Exists(backupDir))
                {
                    Directory.Delete(backupDir, recursive: true);
                }
            }
            catch
            {
            }

            if (!restored)
            {
                throw new InvalidOperationException("Update failed, and your previous mod files could not be fully restored — check the mod's install folder.", ex);
            }

            throw new InvalidOperationException("Update failed — kept your installed version.", ex);
        }

        try
        {
            if (Directory.Exists(backupDir))
            {
                Directory.Delete(backupDir, recursive: true);
            }
        }
        catch
        {
            // Best-effort: a stale temp folder nothing reads again is harmless.
        }
    }

    // A recorded entry lives under its own base folder while enabled, and under the `<base>_disabled` holding folder while disabled.
    // Only the recorded files are backed up, never a folder reconstructed from `name` alone.
    private static List<(string BackupPath, string OrigPath)> BackUpOwnedFiles(InstalledMod previous, string backupDir)
    {
        List<(string BackupPath, string OrigPath)> moved = [];
        var baseDir = previous.InstallBaseDir;
        var files = previous.Files;
        if (string.IsNullOrWhiteSpace(baseDir) || files is null || files.Count == 0)
        {
            return moved;
        }

        // While disabled, a recorded `<name>/x.dll` sits at `<base>_disabled/<name>/x.dll`, so the
        // holding folder already includes the mod name and `HoldingRel` strips it from the
        // recorded path. The backup keeps the original recorded path.
        var holdingDir = previous.Enabled ? baseDir : SafeModDir(DisabledRoot(baseDir), previous.FullName);
        try
        {
            foreach (var rel in files)
            {
                var holdingRel = previous.Enabled ? rel : HoldingRel(previous.FullName, rel);
                var origPath = Path.Combine(holdingDir, holdingRel);
                // Recorded files that are already missing are skipped and never enter the `moved`
                // list, so a rollback does not try to restore them.
                if (!File.Exists(origPath))
                {
                    continue;
                }

                var backupPath = Path.Combine(backupDir, rel);
                var dir = Path.GetDirectoryName(backupPath);
                if (dir is not null)
                {
                    Directory.CreateDirectory(dir);
                }

                File.Move(origPath, backupPath);
                moved.Add((BackupPath: backupPath, OrigPath: origPath));
            }
        }
        catch
        {
            // A failure partway through puts back the files already moved before rethrowing, so
            // the caller's abort leaves the install as it was.
            RestoreBackedUpFiles(moved);
            throw;
        }

        return moved;
    }

    /// <summary>
    /// Tries every pair even after a failure and returns false if any backup is missing or any move
    /// throws. An existing file at the original path is deleted first, because `File.Move` here
    /// does not overwrite.
    /// </summary>
    internal static bool RestoreBackedUpFiles(List<(string BackupPath, string OrigPath)> moved)
    {
        var allRestored = true;
        foreach (var (backupPath, origPath) in moved)
        {
            try
            {
                if (!File.Exists(backupPath))
                {
                    allRestored = false;
                    continue;
                }

                var dir = Path.GetDirectoryName(origPath);
                if (dir is not null)
                {
                    Directory.CreateDirectory(dir);
                }

                if (File.Exists(origPath))
                {
                    File.Delete(origPath);
                }

                File.Move(backupPath, origPath);
            }
            catch
            {
                allRestored = false;
            }
        }

        return allRestored;
    }

    // Extracts only `*.dll`/`*.pak`/`*.ucas`/`*.utoc` files by file name directly into the target folder. An `.exe` that would overwrite an
    // existing file there is refused.
    private static List<string> ExtractFlattened(string zipPath, string targetDir)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        // The trailing separator keeps a sibling such as `Mods2` from passing the prefix test for
        // `Mods`.
        var rootNorm = Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar;
        var refusedExecutables = new List<string>();
        var extracted = new List<string>();
        foreach (var entry in archive.Entries)
        {
            // Folder entries in a zip have an empty `Name`, so only file entries go on.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            var extension = Path.GetExtension(entry.Name);
            // Only the entry's file name is used, dropping its zip folders. Two entries with the
            // same name in different folders therefore land on the same path, and the later one
            // overwrites the earlier.
            var destPath = Path.GetFullPath(Path.Combine(targetDir, entry.Name));
            if (!destPath.StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // An `.exe` is reported only if it would replace an existing file. A new `.exe` is not
            // in the safe set and is simply not extracted.
            if (string.Equals(extension, ".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(destPath))
            {
                refusedExecutables.Add(entry.Name);
            }
            else if (FlattenedSafeExtensions.Contains(extension))
            {
                entry.ExtractToFile(destPath, overwrite: true);
                extracted.Add(entry.Name);
            }
        }

        // The check runs after the loop, so the message lists every refused executable at once.
        if (refusedExecutables.Count > 0)
        {
            throw new InvalidOperationException("Refused to overwrite the game's own executable(s): " + string.Join(", ", refusedExecutables));
        }

        return extracted;
    }

    /// <summary>
    /// The result is recorded with a null install base and a null file list. `SetEnabled` and
    /// `Uninstall` therefore handle this mod by moving or deleting the whole
    /// `&lt;modsDir&gt;/&lt;name&gt;` folder.
    /// </summary>
    public void InstallFromFolder(string modsDir, string name, string srcFolder, ModManifest manifest, string serverId, string origin,
        string displayName = "", ModSourceKind? source = null, string packageUrl = "", string iconUrl = "",
        string description = "", string author = "", long downloads = 0, int rating = 0)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Mod name is required.", nameof(name));
        }
        if (string.IsNullOrWhiteSpace(srcFolder) || !Directory.Exists(srcFolder))
        {
            throw new DirectoryNotFoundException("Mod folder not found: " + srcFolder);
        }

        var destDir = SafeModDir(modsDir, name);
        // The check runs in both directions: copying a folder into its own subfolder, or into one
        // of its parents, would make the copy read its own output or delete its own source.
        if (ModPathSafety.IsPathInsideOrEqual(srcFolder, destDir) || ModPathSafety.IsPathInsideOrEqual(destDir, srcFolder))
        {
            throw new InvalidOperationException("Can't install a folder into itself or a parent of the mods folder.");
        }

        try
        {
            Directory.CreateDirectory(modsDir);
            if (Directory.Exists(destDir))
            {
                // The destination is cleared first so that the copied folder holds only the
                // source's current files.
                Directory.Delete(destDir, recursive: true);
            }
            DirectoryCopy.MergeInto(srcFolder, destDir);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to install mod '" + name + "': " + ex.Message, ex);
        }

        manifest.Upsert(serverId, new InstalledMod(name, "", true, origin,
            null, null, displayName, source, packageUrl, iconUrl, description, author, downloads, rating));
    }

    public void SetEnabled(string modsDir, string name, bool enabled, ModManifest manifest, string serverId)
    {
        var existing = manifest.Read(serverId).FirstOrDefault(m => m.FullName == name);
        // A non-empty recorded Files list moves exactly those files; anything else falls through to the name-keyed whole-folder move.
        var files = existing?.Files;
        // The recorded-files branch needs both a non-empty file list and an install base. Entries
        // from `InstallFromFolder` have neither, so they reach the folder-move code below.
        if (files is not null && files.Count > 0 && !string.IsNullOrWhiteSpace(existing!.InstallBaseDir))
        {
            try
            {
                SetEnabledRecorded(existing.InstallBaseDir!, name, files, enabled);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Couldn't change mod files — is the server running?", ex);
            }

            // The manifest changes only after every file has moved. A thrown move leaves the
            // stored enabled state as it was.
            manifest.SetEnabled(serverId, name, enabled);
            return;
        }

        var enabledDir = SafeModDir(modsDir, name);
        var disabledDir = SafeModDir(DisabledRoot(modsDir), name);
        try
        {
            if (enabled)
            {
                // The move runs only when the source exists and the destination does not. If both
                // folders exist, or neither does, nothing moves, yet the manifest state below is
                // still updated.
                if (Directory.Exists(disabledDir) && !Directory.Exists(enabledDir))
                {
                    Directory.CreateDirectory(modsDir);
                    Directory.Move(disabledDir, enabledDir);
                }
            }
            else
            {
                if (Directory.Exists(enabledDir) && !Directory.Exists(disabledDir))
                {
                    Directory.CreateDirectory(DisabledRoot(modsDir));
                    Directory.Move(enabledDir, disabledDir);
                }
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Couldn't change mod files — is the server running?", ex);
        }

        manifest.SetEnabled(serverId, name, enabled);
    }

    // Strips a leading `<name>/` or `<name>\` segment from a recorded path; any other path is returned unchanged.
    private static string HoldingRel(string name, string rel)
    {
        var prefix = name + "/";
        var legacyPrefix = name + "\\";
        if (rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return rel[prefix.Length..];
        }
        if (rel.StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return rel[legacyPrefix.Length..];
        }
        return rel;
    }

    // Only the recorded files ever move, never a whole leftover directory. A per-file move failure throws out of this entirely,
    // with the manifest left unchanged by the caller (SetEnabled above).
    private static void SetEnabledRecorded(string baseDir, string name, IReadOnlyList<string> files, bool enabled)
    {
        // Enabling moves files from `<base>_disabled/<name>` back to `<base>`, and disabling moves
        // them the other way. For example, with base `Mods`, name `Foo` and recorded `Foo/a.dll`,
        // disabling moves `Mods/Foo/a.dll` to `Mods_disabled/Foo/a.dll`.
        var disabledHoldingDir = SafeModDir(DisabledRoot(baseDir), name);
        var fromDir = enabled ? disabledHoldingDir : baseDir;
        var toDir = enabled ? baseDir : disabledHoldingDir;
        Directory.CreateDirectory(toDir);

        var fromRoot = Path.GetFullPath(fromDir) + Path.DirectorySeparatorChar;
        var toRoot = Path.GetFullPath(toDir) + Path.DirectorySeparatorChar;
        foreach (var rel in files)
        {
            // Live paths keep the recorded form. Holding paths drop the leading mod-name segment,
            // because the holding folder already carries that name.
            var liveLeaf = rel;
            var holdingLeaf = HoldingRel(name, rel);
            var fromLeaf = enabled ? holdingLeaf : liveLeaf;
            var toLeaf = enabled ? liveLeaf : holdingLeaf;
            var fromPath = Path.GetFullPath(Path.Combine(fromDir, fromLeaf));
            // A path that resolves outside the source folder, or a file that is already missing,
            // is skipped rather than treated as an error.
            if (!fromPath.StartsWith(fromRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(fromPath))
            {
                continue;
            }

            var toPath = Path.GetFullPath(Path.Combine(toDir, toLeaf));
            if (!toPath.StartsWith(toRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var parent = Path.GetDirectoryName(toPath);
            if (parent is not null)
            {
                Directory.CreateDirectory(parent);
            }
            // An existing file at the target is deleted first, so the move succeeds when a stale
            // copy is already there.
            if (File.Exists(toPath))
            {
                File.Delete(toPath);
            }
            File.Move(fromPath, toPath);
        }

        // Enabling prunes the emptied holding folder; disabling prunes whatever of the mod's own folder the move left empty.
        try
        {
            if (enabled)
            {
                PruneEmptyDirs(disabledHoldingDir);
            }
            else
            {
                PruneEmptyDirs(SafeModDir(baseDir, name));
            }
        }
        catch
        {
        }
    }

    public void Uninstall(string modsDir, string name, ModManifest manifest, string serverId)
    {
        var existing = manifest.Read(serverId).FirstOrDefault(m => m.FullName == name);
        // Same Files-presence rule as SetEnabled above.
        var files = existing?.Files;
        if (files is not null && files.Count > 0 && !string.IsNullOrWhiteSpace(existing!.InstallBaseDir))
        {
            try
            {
                // The recorded files are deleted in both places, live and holding, so the removal
                // works whatever the entry's enabled state. On the live side, the mod's own
                // `<name>` folder is then deleted whole.
                DeleteRecordedFilesUnder(existing.InstallBaseDir!, name, files);
                var disabledHoldingDir = SafeModDir(DisabledRoot(existing.InstallBaseDir!), name);
                // The holding folder stores paths without the `<name>/` prefix, so the same
                // mapping used for disabling is applied before deleting.
                var disabledRel = files.Select(f => HoldingRel(name, f)).ToList();
                DeleteRecordedFilesUnder(disabledHoldingDir, name, disabledRel, deleteSelfIfEmptied: true);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Couldn't change mod files — is the server running?", ex);
            }

            // The entry is removed from the manifest only after both deletions succeed.
            manifest.Remove(serverId, name);
            return;
        }

        var enabledDir = SafeModDir(modsDir, name);
        var disabledDir = SafeModDir(DisabledRoot(modsDir), name);
        try
        {
            // Both the enabled folder and the disabled folder are deleted whenever they exist,
            // since the stored state may not match what is on disk.
            if (Directory.Exists(enabledDir))
            {
                Directory.Delete(enabledDir, recursive: true);
            }
            if (Directory.Exists(disabledDir))
            {
                Directory.Delete(disabledDir, recursive: true);
            }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Couldn't change mod files — is the server running?", ex);
        }

        manifest.Remove(serverId, name);
    }

    /// <summary>
    /// Deletes only listed files that resolve inside `baseDir`. The cleanup then differs by caller:
    /// the holding folder is pruned only if empty, while the live base keeps its other contents but
    /// loses the mod's `&lt;name&gt;` subfolder entirely.
    /// </summary>
    private static void DeleteRecordedFilesUnder(string baseDir, string name, IReadOnlyList<string> files, bool deleteSelfIfEmptied = false)
    {
        if (!Directory.Exists(baseDir))
        {
            return;
        }
        var rootNorm = Path.GetFullPath(baseDir) + Path.DirectorySeparatorChar;
        foreach (var rel in files)
        {
            var path = Path.GetFullPath(Path.Combine(baseDir, rel));
            if (!path.StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                continue;
            }
            File.Delete(path);
        }

        if (deleteSelfIfEmptied)
        {
            // For the holding folder, pruning removes it only once nothing is left in it, so files
            // not listed in the record stay in place.
            PruneEmptyDirs(baseDir);
            return;
        }
        // A flattened mod recorded bare file names and has no `<name>` subfolder, so this step
        // does nothing for it.
        var selfDir = SafeModDir(baseDir, name);
        if (Directory.Exists(selfDir))
        {
            Directory.Delete(selfDir, recursive: true);
        }
    }
}
