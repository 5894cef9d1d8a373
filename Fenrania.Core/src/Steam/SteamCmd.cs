using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Fenrania.Core.Detection;

namespace Fenrania.Core.Steam
{
    /// <summary>
    /// Wraps SteamCMD for one library root; one lock per instance keeps this instance from running
    /// two SteamCMD commands at once against the library.
    /// </summary>
    public class SteamCmd
    {
        private readonly string _libraryRoot;
        private readonly IProcessRunner _runner;
        private readonly SteamCmdInstaller? _installer;
        private readonly object _gate = new object();

        public SteamCmd(string libraryRoot, IProcessRunner runner, IFileDownloader? downloader = null)
        {
            _libraryRoot = libraryRoot;
            _runner = runner;
            // Without a downloader nothing installs SteamCMD, and the executable is expected to
            // exist already.
            _installer = downloader == null ? null : new SteamCmdInstaller(libraryRoot, downloader, runner);
        }

        private string ExePath => SteamCmdPaths.ExePath(_libraryRoot);

        private void EnsureInstalled(CancellationToken ct = default) => _installer?.Ensure(ct);

        /// <summary>
        /// This overload alone validates; the others default to a non-validating update.
        /// </summary>
        public ProcessResult Update(int appId) => Update(appId, null, true, null);

        public ProcessResult Update(int appId, Action<string>? onOutputLine) => Update(appId, null, false, onOutputLine);

        public ProcessResult Update(int appId, string? branch, Action<string>? onOutputLine) => Update(appId, branch, false, onOutputLine);

        public ProcessResult Update(int appId, string? branch, bool validate, Action<string>? onOutputLine)
            => Update(appId, branch, validate, onOutputLine, CancellationToken.None);

        // `validate=false` lets SteamCMD resume via the per-file patch manifest (downloads only changed files); `validate=true`
        // re-hashes the whole install. Branch=null or "public" downloads the default release.
        public ProcessResult Update(int appId, string? branch, bool validate, Action<string>? onOutputLine, CancellationToken ct)
        {
            // Branch names are restricted to letters, digits, dot, underscore and dash because the
            // name is spliced straight into the SteamCMD argument string.
            if (!string.IsNullOrEmpty(branch) && !Regex.IsMatch(branch, "^[A-Za-z0-9._-]+$"))
                throw new ArgumentException("Invalid Steam branch name.", nameof(branch));
            string betaArg = string.IsNullOrEmpty(branch) || string.Equals(branch, "public", StringComparison.OrdinalIgnoreCase)
                ? "" : " -beta " + branch;
            string validateArg = validate ? " validate" : "";
            string args = $"+login anonymous +app_update {appId}{betaArg}{validateArg} +quit";
            // SteamCMD's first run on a brand-new library can finish without writing the app manifest. Detect the
            // fresh-library case by the missing manifest and re-run once, so a first-time server install completes
            // instead of needing a manual retry.
            string manifestPath = Path.Combine(_libraryRoot, "steamapps", $"appmanifest_{appId}.acf");
            lock (_gate)
            {
                EnsureInstalled(ct);
                // When the installer ran but no executable exists, this returns a zero exit code
                // with empty output instead of throwing.
                if (_installer != null && !File.Exists(ExePath)) return new ProcessResult(0, "", "");
                // Computed before the run, so a retry happens only when the manifest was missing
                // both before and after the first attempt.
                bool freshLibrary = !validate && !File.Exists(manifestPath);
                var result = _runner.Run(ExePath, args, _libraryRoot, onOutputLine, ct);
                // At most one retry; validating runs and cancelled runs are never retried.
                if (freshLibrary && !File.Exists(manifestPath) && !ct.IsCancellationRequested)
                {
                    onOutputLine?.Invoke("[installer] steamcmd initialized a new library on first run; retrying the download…");
                    result = _runner.Run(ExePath, args, _libraryRoot, onOutputLine, ct);
                }
                return result;
            }
        }

        // Downloads a Workshop item's files into the library with an anonymous SteamCMD login.
        public ProcessResult DownloadWorkshopItem(int workshopAppId, string publishedFileId, Action<string>? onOutputLine = null)
            => DownloadWorkshopItem(workshopAppId, publishedFileId, onOutputLine, CancellationToken.None);

        public ProcessResult DownloadWorkshopItem(int workshopAppId, string publishedFileId, Action<string>? onOutputLine, CancellationToken ct)
        {
            RequireValidWorkshopIds(workshopAppId, publishedFileId);
            string args = $"+login anonymous +workshop_download_item {workshopAppId} {publishedFileId} +quit";
            lock (_gate)
            {
                EnsureInstalled(ct);
                if (_installer != null && !File.Exists(ExePath)) return new ProcessResult(0, "", "");
                return _runner.Run(ExePath, args, _libraryRoot, onOutputLine, ct);
            }
        }

        // Where a downloaded Workshop item lives inside the library -- a pure path computation, no SteamCMD involved.
        public string WorkshopContentPath(int workshopAppId, string publishedFileId)
        {
            RequireValidWorkshopIds(workshopAppId, publishedFileId);
            // The full path is resolved so that any ".." segments are removed before the
            // containment check.
            string joined = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(_libraryRoot, "steamapps", "workshop", "content", workshopAppId.ToString(), publishedFileId));
            // The trailing separator keeps a sibling folder whose name merely begins with the
            // library name from passing the prefix check; a root that already ends in one (a drive
            // root, or one typed with it) keeps it single.
            string normalizedLibrary = System.IO.Path.GetFullPath(_libraryRoot);
            if (!System.IO.Path.EndsInDirectorySeparator(normalizedLibrary))
                normalizedLibrary += System.IO.Path.DirectorySeparatorChar;
            if (!joined.StartsWith(normalizedLibrary, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Resolved Workshop content path escapes the library root.");
            return joined;
        }

        // NOT a traversal-safety measure (that's WorkshopContentPath's normalized containment check) -- these ids shape a
        // path and a SteamCMD command, so a malformed one fails with an ArgumentException before SteamCMD runs.
        private static void RequireValidWorkshopIds(int workshopAppId, string publishedFileId)
        {
            if (workshopAppId <= 0)
                throw new ArgumentException("Invalid Steam Workshop app id.", nameof(workshopAppId));
            // The file id must parse as an unsigned 64-bit number, so an empty id, a sign or
            // spaces are rejected.
            if (string.IsNullOrEmpty(publishedFileId) || !ulong.TryParse(publishedFileId, out _))
                throw new ArgumentException("Invalid Steam Workshop published file id.", nameof(publishedFileId));
        }

        public string InstalledBuildId(int appId)
        {
            var manifest = AppManifestParser.TryReadFromLibrary(_libraryRoot, appId);
            // An unreadable or missing manifest gives an empty string, never null.
            return manifest?.BuildId ?? "";
        }

        // One `app_info_update` pass + `app_info_print` for ONE app, so the build id and icon hash come from the same
        // measurement.
        public RemoteAppInfo FetchRemoteAppInfo(int appId)
        {
            var result = RunAppInfoPrint(appId);
            return new RemoteAppInfo(BuildIdParser.LatestPublicBuildId(result.StdOut), BuildIdParser.IconHash(result.StdOut));
        }

        // Depot beta branches (available install channels) from a single-app `app_info_update` and `app_info_print`.
        public IReadOnlyList<string> AvailableBranches(int appId)
            => BranchParser.PublicBranches(RunAppInfoPrint(appId).StdOut);

        // `common.clienticon` from a single-app `app_info_update` and `app_info_print`; falls back to the plain icon.
        public string? ClientIconHash(int appId)
            => BuildIdParser.ClientIconHash(RunAppInfoPrint(appId).StdOut);

        // ONE `app_info_update` pass + ONE `+app_info_print` per app across the whole batch, with each app's segment cut
        // at the next app's quoted id, so each app is parsed from its own part of the output.
        public IReadOnlyDictionary<int, RemoteAppInfo> FetchRemoteAppInfoBatch(IReadOnlyList<int> appIds)
        {
            var result = new Dictionary<int, RemoteAppInfo>();
            // An empty list returns at once without starting SteamCMD.
            if (appIds.Count == 0) return result;
            var prints = string.Join(" ", appIds.Select(id => $"+app_info_print {id}"));
            ProcessResult output;
            lock (_gate)
            {
                EnsureInstalled();
                output = _runner.Run(ExePath,
                    "+login anonymous +app_info_update 1 " + prints + " +quit",
                    _libraryRoot);
            }
            string stdout = output.StdOut ?? "";
            // Each app's segment starts at the first quoted occurrence of its id; apps whose id
            // never appears are left out of the result.
            var ordered = appIds.Select(id => (id,
                    idx: stdout.IndexOf($"\"{id}\"", StringComparison.Ordinal)))
                .Where(x => x.idx >= 0).OrderBy(x => x.idx).ToList();
            for (int k = 0; k < ordered.Count; k++)
            {
                var (id, idx) = ordered[k];
                // A segment runs to the next app's start, e.g. ids found at 100 and 900 give
                // segments 100..900 and 900..end.
                int end = k + 1 < ordered.Count ? ordered[k + 1].idx : stdout.Length;
                string seg = stdout.Substring(idx, end - idx);
                result[id] = new RemoteAppInfo(BuildIdParser.LatestPublicBuildId(seg), BuildIdParser.IconHash(seg));
            }
            return result;
        }

        // Single bootstrap + `app_info_print` reused by FetchRemoteAppInfo/AvailableBranches/ClientIconHash.
        private ProcessResult RunAppInfoPrint(int appId)
        {
            lock (_gate)
            {
                EnsureInstalled();
                return _runner.Run(ExePath,
                    $"+login anonymous +app_info_update 1 +app_info_print {appId} +quit",
                    _libraryRoot);
            }
        }

        public string LatestBuildId(int appId) => FetchRemoteAppInfo(appId).LatestBuildId;

        public bool UpdateAvailable(int appId)
        {
            string remote = LatestBuildId(appId);
            if (string.IsNullOrEmpty(remote)) return false; // couldn't resolve a remote build id -> no indicator
            // Any difference counts as an update, including when no build is installed and the
            // installed id is empty.
            return remote != InstalledBuildId(appId);
        }
    }
}
