using Fenrania.App.Services;
using Fenrania.Core.Install;
using Fenrania.Core.Models;

namespace Fenrania.App.ViewModels;

/// <summary>The download-and-extract install of catalog games fetched from their vendor (acquire "download").</summary>
public partial class MainViewModel
{
    // The catalog's synthetic ids for the vendor-download games; each has its own release lookup.
    private const int MinecraftJavaAppId = 900000001, VintageStoryAppId = 900000002,
        MinecraftBedrockAppId = 900000003, MindustryAppId = 900000004;
    private const int DefaultJavaMajor = 21;

    /// <summary>
    /// Finds the latest release, downloads it (within <see cref="MaxDownloadBytes"/>), hands it to
    /// the controller to extract and register, then sets the server up as a Steam install is: a
    /// start script for Java servers, config priming and prerequisites. Runs on a worker thread;
    /// every row and status change goes through <paramref name="post"/>. Cancel (or Pause) on the
    /// row stops the download and leaves the library as it was.
    /// </summary>
    private async Task DownloadAndInstallAsync(GameProfile profile, ServerRowViewModel placeholder, bool reinstall, Action<Action> post)
    {
        string rowId = placeholder.Id;
        var cts = new CancellationTokenSource();
        post(() => _jobCts[rowId] = cts);
        string? file = null;
        void Say(string line) => post(() => { placeholder.AppendConsole(line); Status = line; });
        try
        {
            var (url, javaMajor) = await ResolveDownloadAsync(profile, Say);
            if (string.IsNullOrEmpty(url)) throw new InvalidOperationException($"No download is known for {profile.Name}.");
            file = Path.Combine(Path.GetTempPath(), $"fenrania-{Guid.NewGuid():N}{Path.GetExtension(new Uri(url).AbsolutePath)}");
            Say($"Downloading {url}");
            await DownloadFileAsync(url, file, pct => post(() => placeholder.UpdateProgress = Math.Max(placeholder.UpdateProgress, pct)), cts.Token);

            Say("Extracting…");
            var outcome = await Task.Run(() => _controller.InstallByDownload(profile, file, reinstall ? rowId : null));
            var entry = outcome.Succeeded
                ? _controller.ListServers().FirstOrDefault(s => s.Id == (reinstall ? rowId : Core.App.AppController.Slugify(profile.Name)))
                : null;
            bool javaReady = entry is null || await EnsureJavaStartScriptAsync(profile, entry, javaMajor, Say);
            post(() => FinishDownloadInstall(profile, placeholder, reinstall, outcome.Succeeded, outcome.Message, entry, javaReady, post));
        }
        catch (Exception ex)
        {
            string message = cts.IsCancellationRequested ? $"Cancelled the {profile.Name} download." : ex.Message;
            post(() => FinishDownloadInstall(profile, placeholder, reinstall, false, message, null, true, post));
        }
        finally
        {
            if (file is not null) try { File.Delete(file); } catch { }
        }
    }

    /// <summary>The release URL, and for Paper the Java major it asks for (null when unknown).</summary>
    private async Task<(string? Url, int? JavaMajor)> ResolveDownloadAsync(GameProfile profile, Action<string> status)
    {
        switch (profile.AppId)
        {
            case MinecraftJavaAppId:
                var paper = new PaperResolver(_http);
                var url = await paper.ResolveDownloadUrlAsync(status);
                return (url, paper.LastResolvedJavaMajor);
            case VintageStoryAppId: return (await new VintageStoryResolver(_http).ResolveDownloadUrlAsync(status), null);
            case MinecraftBedrockAppId: return (await new BedrockResolver().ResolveDownloadUrlAsync(status), null);
            case MindustryAppId: return (await new MindustryResolver(_http).ResolveDownloadUrlAsync(status), null);
            default: return (null, null);
        }
    }

    private static async Task DownloadFileAsync(string url, string path, Action<double> progress, CancellationToken ct)
    {
        using var response = await DownloadHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        long? expected = response.Content.Headers.ContentLength;
        if (expected > MaxDownloadBytes) throw new InvalidOperationException("The download is larger than 5 GB; refusing it.");
        long written = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                written += read;
                // A server that sends no length gets the cap enforced here instead.
                if (written > MaxDownloadBytes) throw new InvalidOperationException("The download is larger than 5 GB; stopped it.");
                if (expected > 0) progress(written * 100.0 / expected.Value);
            }
        }
        if (!DownloadIntegrity.LooksComplete(written, expected))
            throw new InvalidOperationException($"The download ended early ({written} of {expected} bytes). Try again.");
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !DownloadIntegrity.IsReadableZip(path))
            throw new InvalidOperationException("The downloaded archive is damaged. Try again.");
    }

    /// <summary>
    /// A jar server launches through a start script naming its Java runtime; the runtime is the one
    /// the release asks for, else the catalog's java&lt;N&gt; prerequisite. False when no runtime could be had.
    /// </summary>
    private static async Task<bool> EnsureJavaStartScriptAsync(GameProfile profile, ServerEntry entry, int? javaMajor, Action<string> status)
    {
        if (profile.ServerFile is null || !string.Equals(profile.ProcessName, "java", StringComparison.OrdinalIgnoreCase)) return true;
        int major = javaMajor ?? (profile.Prereqs ?? [])
            .Select(p => PrereqInstaller.TryParseJavaMajor(p, out int n) ? n : 0).FirstOrDefault(n => n > 0);
        if (major <= 0) major = DefaultJavaMajor;
        string? javaExe = await PrereqInstaller.EnsureJavaAsync(major, status);
        if (javaExe is null) return false;
        JavaServerProvisioner.WriteStartScript(entry.InstallPath, javaExe, profile.ServerFile, profile.ServerExe, profile.DefaultArgs ?? "");
        return true;
    }

    private void FinishDownloadInstall(GameProfile profile, ServerRowViewModel placeholder, bool reinstall, bool ok, string message,
        ServerEntry? entry, bool javaReady, Action<Action> post)
    {
        _jobCts.Remove(placeholder.Id);
        _cancelledJobs.Remove(placeholder.Id);
        placeholder.IsUpdating = false;
        placeholder.IsPaused = false;
        placeholder.AppendConsole(ok ? $"✓ {message}" : $"✕ {message}");
        if (reinstall) _supervisor.Resume(placeholder.Id);
        else Servers.Remove(placeholder);
        Refresh();
        Status = message;
        if (!ok)
        {
            if (!reinstall) RaiseInstallFailed(profile.Name, message);
            return;
        }
        if (!reinstall) RaiseGameInstalled(profile.AppId, profile.Name, profile.IconAppId, profile.Company ?? "Download");
        if (entry is null || Servers.FirstOrDefault(r => r.Id == entry.Id) is not { } row) return;
        RequestSelection(row);
        if (!javaReady)
        {
            Status = PrereqInstaller.ManualFallbackMessage("java", profile.Name);
            return;
        }
        PrimeAfterInstall(row.Id, post);
        ScanAndEnsurePrereqs(row.Id, row.Name, post);
    }
}
