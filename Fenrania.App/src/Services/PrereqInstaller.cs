using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.RegularExpressions;
using Fenrania.Core.Detection;
using Fenrania.Core.Storage;

namespace Fenrania.App.Services;

/// <summary>
/// A shared prerequisite is a component some games need before they can run. Unlike an
/// install method a prerequisite can't perform the install itself — it just reports that a
/// named component is or isn't installed, and, for supported components, kicks off the
/// official installer when it isn't.
/// </summary>
/// <remarks>
/// Recognised components:
/// <list type="bullet">
///   <item><description><c>xna40</c> — the Microsoft XNA Framework 4.0 runtime. Checked via a
///   well-known registry key whose presence indicates XNA 4.0 is installed. Installed on a
///   best-effort basis from Microsoft's official redistributable MSI.</description></item>
///   <item><description><c>vcredist</c> — the Visual C++ 2015-2022 Redistributable
///   (x64). Checked via the runtime's own registry key for x64 (installed flag, major version
///   or version string). Installed best-effort from Microsoft's official setup exe.</description></item>
///   <item><description><c>dotnet48</c> — .NET Framework 4.8. Checked via the official
///   Microsoft NDP setup registry key, with an actionable guide if automatic setup can't run.</description></item>
///   <item><description><c>directx</c> — the DirectX End-User Runtime (June 2010).
///   Checked via the presence of d3dx9_43.dll in System32. Installed
///   from Microsoft's official redistributable.</description></item>
///   <item><description><c>java</c> / e.g. <c>java21</c>, <c>java17</c> — a Java runtime is
///   already on the system: checked via the portable copy this prereq caches under
///   <see cref="FenraniaCacheRoot"/>\runtimes\jre-&lt;N&gt;, falling back to <c>JAVA_HOME</c>, then
///   <c>PATH</c>. <c>java</c> itself means Java 17. A generic name → <see cref="DefaultJavaMinMajor"/> (17);
///   the <c>java&lt;N&gt;</c> form → Java <c>N</c>. Installed on a best-effort basis from
///   Adoptium (<c>api.adoptium.net</c>)'s official Temurin JRE x64 Windows ZIP, extracted into the
///   per-user cache (no admin needed), with a message pointing at https://adoptium.net if that
///   can't be extracted.</description></item>
///   <item><description><c>dotnet&lt;N&gt;</c> — the .NET (Core) Runtime for a given major version
///   (x64), e.g. <c>dotnet6</c>, <c>dotnet8</c>: checked via the shared-runtime folder
///   (<c>%ProgramFiles%\dotnet\shared\Microsoft.NETCore.App</c>), installed on a best-effort basis
///   from Microsoft's official <c>https://aka.ms/dotnet/{M}.0/dotnet-runtime-win-x64.exe</c> link,
///   with a message pointing at https://dotnet.microsoft.com/download/dotnet/{M}.0 if that can't
///   run.</description></item>
/// </list>
/// </remarks>
public static class PrereqInstaller
{
    // Official Microsoft redistributable for the XNA Framework 4.0 runtime (the XnaRedist
    // MSI).
    private const string Xna40Url =
        "https://download.microsoft.com/download/A/C/2/AC2C903B-E6E8-42C2-9FD7-BEBAC362A930/xnafx40_redist.msi";

    // Microsoft's official Visual C++ 2015-2022 Redistributable (x64) setup exe.
    private const string VcRedistUrl = "https://aka.ms/vs/17/release/vc_redist.x64.exe";

    // The official .NET Framework 4.8 offline installer.
    private const string Dotnet48Url =
        "https://download.visualstudio.microsoft.com/download/pr/2d6bb6b2-226a-4baa-bdec-798822606ff1/8494001c276a4b96804cde7829c04d7f/ndp48-x86-x64-allos-enu.exe";
    /// <summary>
    /// Shown in every failure note from EnsureDotnet48Async.
    /// </summary>
    private const string Dotnet48GuideUrl =
        "https://dotnet.microsoft.com/download/dotnet-framework/net48";

    // The official, redistributable DirectX End-User Runtime (June 2010).
    // The redistributable is a self-extracting executable (not an MSI) — it extracts the DirectX
    // .cab files and DXSETUP.exe itself. DXSETUP.exe /silent runs the install silently.
    private const string DirectXUrl =
        "https://download.microsoft.com/download/8/4/A/84A35BF1-DAFE-4AE8-82AF-AD2AE20B6B14/directx_Jun2010_redist.exe";
    /// <summary>
    /// Shown in every failure note from EnsureDirectXAsync.
    /// </summary>
    private const string DirectXGuideUrl =
        "https://www.microsoft.com/en-us/download/details.aspx?id=8109";
    // Adoptium's "latest GA Temurin JRE" API, ZIP for windows/x64/hotspot/normal — no install or
    // admin needed once extracted. The format argument is the Java feature version (its major version).
    private const string AdoptiumUrlTemplate =
        "https://api.adoptium.net/v3/binary/latest/{0}/ga/windows/x64/jre/hotspot/normal/eclipse";

    // `java` with no number resolves to Java 17.
    private const int DefaultJavaMinMajor = 17;

    // A "ready" marker dropped next to a JRE we cached here once java.exe has been confirmed
    // present — distinguishes a complete cache from a directory left mid-extraction.
    private const string JreReadyMarkerFileName = ".fenrania-ready";

    // Microsoft's official .NET (Core) Runtime installer link for a given major version's latest
    // release. The format argument is the major version.
    private const string DotnetRuntimeUrlTemplate =
        "https://aka.ms/dotnet/{0}.0/dotnet-runtime-win-x64.exe";

    /// <summary>True if <paramref name="prereq"/> (a built-in or specific <c>java&lt;N&gt;</c>/<c>dotnet&lt;N&gt;</c> name) is present on this system.</summary>
    public static bool IsSatisfied(string prereq)
    {
        if (string.Equals(prereq, "xna40", StringComparison.OrdinalIgnoreCase))
            return IsXna40Installed();
        if (string.Equals(prereq, "vcredist", StringComparison.OrdinalIgnoreCase))
            return IsVcRedistInstalled();
        // "dotnet48" has to be tested before the dotnet<N> parse further down, because
        // TryParseDotnetMajor would otherwise read it as a .NET (Core) Runtime with major version
        // 48. EnsureAsync and ManualFallbackMessage keep the same order.
        if (string.Equals(prereq, "dotnet48", StringComparison.OrdinalIgnoreCase))
            return IsDotNet48Installed();
        if (string.Equals(prereq, "directx", StringComparison.OrdinalIgnoreCase))
            return IsDirectXInstalled();
        if (string.Equals(prereq, "java", StringComparison.OrdinalIgnoreCase))
            return FindJavaFast(DefaultJavaMinMajor) is not null;
        // Reached only for java<N>; a bare "java" was handled just above with the default of 17.
        if (TryParseJavaMajor(prereq, out int javaMinMajor))
            return FindJavaFast(javaMinMajor) is not null;
        if (TryParseDotnetMajor(prereq, out int dotnetMinMajor))
            return IsDotnetRuntimeInstalled(dotnetMinMajor);
        // Any name no branch recognises, including null or an empty string, reports satisfied, so
        // an unrecognised prerequisite never blocks a game.
        return true;
    }

    /// <summary>
    /// True if <paramref name="prereq"/> is a <c>java&lt;digits&gt;</c> name specifying a Java
    /// major version (e.g. <c>java17</c>) — sets <paramref name="major"/> to that version. A bare
    /// <c>java</c> (no version) isn't specific and returns false.
    /// </summary>
    public static bool TryParseJavaMajor(string prereq, out int major)
    {
        major = 0;
        // Null or empty input, or any other prefix, leaves major at 0 and returns false.
        if (string.IsNullOrEmpty(prereq)
            || !prereq.StartsWith("java", StringComparison.OrdinalIgnoreCase))
            return false;
        string suffix = prereq["java".Length..];
        // int.TryParse rejects an empty suffix and one too large for an int, so "java99999999999"
        // is not specific. Leading zeros parse, so "java08" gives 8. The major > 0 test rejects
        // "java0" and "java-5", and major is only meaningful when this returns true.
        return suffix.Length > 0 && int.TryParse(suffix, out major) && major > 0;
    }

    /// <summary>
    /// The user-facing note appended to a game's add result when EnsureAsync returns false
    /// for this specific prerequisite, spelling out what the user needs to install by hand.
    /// </summary>
    public static string ManualFallbackMessage(string prereq, string gameName)
    {
        if (string.Equals(prereq, "xna40", StringComparison.OrdinalIgnoreCase))
            return $"{gameName} added — but the XNA Framework 4.0 runtime is required; "
                   + "install it from https://www.microsoft.com/en-us/download/details.aspx?id=20914 "
                   + "then launch.";

        if (string.Equals(prereq, "vcredist", StringComparison.OrdinalIgnoreCase))
            return $"{gameName} added — but the Visual C++ 2015-2022 Redistributable (x64) is required; "
                   + $"install it from {VcRedistUrl} then launch.";

        if (string.Equals(prereq, "dotnet48", StringComparison.OrdinalIgnoreCase))
            return $"{gameName} added — but .NET Framework 4.8 is required; "
                   + "install it from https://dotnet.microsoft.com/download/dotnet-framework/net48 "
                   + "then launch.";

        if (string.Equals(prereq, "directx", StringComparison.OrdinalIgnoreCase))
            return $"{gameName} added — but the DirectX End-User Runtime is required; "
                   + "install it from https://www.microsoft.com/en-us/download/details.aspx?id=8109 "
                   + "then launch.";

        if (string.Equals(prereq, "java", StringComparison.OrdinalIgnoreCase))
            return $"{gameName} added — but a Java {DefaultJavaMinMajor}+ runtime is required; install one "
                   + "from https://adoptium.net then launch.";

        if (TryParseJavaMajor(prereq, out int javaMajor))
            return $"{gameName} added — but a Java {javaMajor}+ runtime is required; install one "
                   + "from https://adoptium.net then launch.";

        if (TryParseDotnetMajor(prereq, out int dotnetMajor))
            return $"{gameName} added — but the .NET {dotnetMajor} Runtime (x64) is required; install it "
                   + $"from https://dotnet.microsoft.com/download/dotnet/{dotnetMajor}.0 then launch.";

        // Generic wording for any name the branches above don't recognise, with the name quoted as
        // given.
        return $"{gameName} added — but the '{prereq}' prerequisite could not be installed "
               + "automatically; it may need to be installed manually before launching.";
    }

    /// <summary>
    /// Ensures <paramref name="prereq"/> (a built-in or specific <c>java&lt;N&gt;</c>/<c>dotnet&lt;N&gt;</c>
    /// name) is present, installing it if needed (Java is downloaded as a portable Temurin JRE);
    /// returns false if that fails so the caller can note it and not drop the game. An unknown
    /// name counts as satisfied.
    /// </summary>
    public static async Task<bool> EnsureAsync(string prereq, Action<string>? status)
    {
        if (string.Equals(prereq, "xna40", StringComparison.OrdinalIgnoreCase))
            return await EnsureXna40Async(status);

        if (string.Equals(prereq, "vcredist", StringComparison.OrdinalIgnoreCase))
            return await EnsureVcRedistAsync(status);

        if (string.Equals(prereq, "dotnet48", StringComparison.OrdinalIgnoreCase))
            return await EnsureDotnet48Async(status);

        if (string.Equals(prereq, "directx", StringComparison.OrdinalIgnoreCase))
            return await EnsureDirectXAsync(status);

        if (string.Equals(prereq, "java", StringComparison.OrdinalIgnoreCase))
            return await EnsureJavaAsync(DefaultJavaMinMajor, status) is not null;

        if (TryParseJavaMajor(prereq, out int javaMinMajor))
            return await EnsureJavaAsync(javaMinMajor, status) is not null;

        if (TryParseDotnetMajor(prereq, out int dotnetMinMajor))
            return await EnsureDotnetRuntimeAsync(dotnetMinMajor, status);

        // Unknown names succeed without any download, matching IsSatisfied.
        return true;
    }

    private static async Task<bool> EnsureXna40Async(Action<string>? status)
    {
        if (IsXna40Installed())
        {
            status?.Invoke("XNA Framework 4.0 already installed.");
            return true;
        }

        string? msiPath = null;
        try
        {
            status?.Invoke("Downloading the Microsoft XNA Framework 4.0 redistributable…");
            // Anything but an absolute https URL is rejected before any request is made.
            if (!Uri.TryCreate(Xna40Url, UriKind.Absolute, out Uri? uri)
                || uri.Scheme != Uri.UriSchemeHttps)
            {
                status?.Invoke("Could not install XNA Framework 4.0: invalid download URL.");
                return false;
            }

            // Download the MSI to a temp path with its own unique filename so a concurrent install
            // of a different prereq can never stomp this one.
            msiPath = Path.Combine(
                Path.GetTempPath(),
                $"fenrania_xna40_{Guid.NewGuid():N}.msi");

            // The MSI is streamed to disk as it arrives. ResponseHeadersRead keeps the whole body
            // from being buffered in memory first.
            using (HttpResponseMessage response =
                   await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode)
                {
                    status?.Invoke($"Could not download the XNA Framework installer (HTTP {(int)response.StatusCode}).");
                    return false;
                }

                await using Stream httpStream = await response.Content.ReadAsStreamAsync();
                await using FileStream fileStream = File.Create(msiPath);
                await httpStream.CopyToAsync(fileStream);
            }

            status?.Invoke("Installing XNA Framework 4.0 — accept the UAC prompt…");

            // The MSI path is quoted because the temp folder can contain spaces. /quiet hides
            // msiexec's UI, and /norestart leaves any needed reboot to the user.
            var psi = new ProcessStartInfo("msiexec.exe")
            {
                Arguments = $"/i \"{msiPath}\" /quiet /norestart",
                Verb = "runas",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            Process? proc;
            try
            {
                proc = Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception w)
            {
                if (PrereqOutcome.Classify(w.NativeErrorCode) == PrereqResult.NotElevated)
                    status?.Invoke("XNA Framework 4.0 needs administrator approval to install. "
                                   + "Approve the prompt, or install it manually, then retry.");
                else
                    status?.Invoke("Could not start the XNA Framework installer: " + w.Message);
                return false;
            }
            catch (Exception e)
            {
                status?.Invoke("Could not start the XNA Framework installer: " + e.Message);
                return false;
            }

            if (proc is null)
            {
                status?.Invoke("Could not start the XNA Framework installer.");
                return false;
            }

            using (proc)
            {
                // Waits at most 180 s. On timeout msiexec keeps running and this returns false.
                if (!proc.WaitForExit(180_000))
                {
                    status?.Invoke("Timed out waiting for the XNA Framework installer.");
                    return false;
                }

                if (proc.ExitCode != 0 && proc.ExitCode != 3010) // 3010 = success, reboot required
                {
                    status?.Invoke($"XNA Framework installer exited with code {proc.ExitCode}.");
                    return false;
                }
            }

            // Re-check *after* the process has fully exited — the runtime registry key may only
            // land once the MSI actually finishes writing.
            if (IsXna40Installed())
            {
                status?.Invoke("XNA Framework 4.0 installed.");
                return true;
            }

            status?.Invoke("The XNA Framework installer finished but the runtime still isn't detected.");
            return false;
        }
        catch (Exception e)
        {
            status?.Invoke("Could not install the XNA Framework prerequisite: " + e.Message);
            return false;
        }
        finally
        {
            // The MSI is deleted on every path, success or failure. A delete that fails, for
            // instance while msiexec still holds the file after a timeout, is ignored.
            if (msiPath is not null)
            {
                try { File.Delete(msiPath); }
                catch { }
            }
        }
    }

    /// <summary>
    /// The XNA Framework 4.0 runtime's install marker: a well-known registry key, either in the
    /// native or the Wow6432Node tree. If it carries a DWORD <c>Installed</c> value, that value
    /// must be <c>1</c>.
    /// </summary>
    private static bool IsXna40Installed()
        => IsInstalledAt(@"SOFTWARE\Microsoft\XNA\Framework\v4.0")
           || IsInstalledAt(@"SOFTWARE\Wow6432Node\Microsoft\XNA\Framework\v4.0");

    /// <summary>
    /// Any registry exception, such as access denied, reads as "not installed" rather than
    /// surfacing.
    /// </summary>
    private static bool IsInstalledAt(string subKey)
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
            if (key is null)
                return false;

            object? flag = key.GetValue("Installed");
            // Only a DWORD Installed value other than 1 rejects the key. A missing value, or one
            // of another type, still counts as installed, because the key itself is the marker.
            return flag is not int intFlag || intFlag == 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Best-effort install of the Visual C++ 2015-2022 Redistributable (x64).
    /// Microsoft's official setup exe is downloaded over HTTPS and launched elevated
    /// (<c>UseShellExecute=true</c> with the <c>runas</c> verb).
    /// </summary>
    /// <remarks>
    /// This can only be automated if the UAC prompt is approved; otherwise false is returned
    /// so the game is flagged manual-install-needed rather than dropped.
    /// </remarks>
    private static async Task<bool> EnsureVcRedistAsync(Action<string>? status)
    {
        if (IsVcRedistInstalled())
        {
            status?.Invoke("Visual C++ 2015-2022 Redistributable already installed.");
            return true;
        }

        string? exePath = null;
        try
        {
            status?.Invoke("Downloading the Visual C++ 2015-2022 Redistributable (x64)…");
            exePath = await DownloadToTempFileAsync(VcRedistUrl, ".exe", "Visual C++ Redistributable", status);
            if (exePath is null)
                return false;

            status?.Invoke("Installing the Visual C++ Redistributable — accept the UAC prompt…");
            int? exitCode = RunElevatedAndWait(exePath, "/install /quiet /norestart",
                "Visual C++ Redistributable", status);
            if (exitCode is null)
                return false;
            if (exitCode != 0 && exitCode != 3010)
            {
                status?.Invoke($"Visual C++ Redistributable installer exited with code {exitCode}.");
                return false;
            }

            if (IsVcRedistInstalled())
            {
                status?.Invoke("Visual C++ 2015-2022 Redistributable installed.");
                return true;
            }

            status?.Invoke("The Visual C++ Redistributable installer finished but the runtime still isn't detected.");
            return false;
        }
        catch (Exception e)
        {
            status?.Invoke("Could not install the Visual C++ Redistributable prerequisite: " + e.Message);
            return false;
        }
        finally
        {
            if (exePath is not null)
            {
                try { File.Delete(exePath); }
                catch { }
            }
        }
    }

    /// <remarks>
    /// VC++ 14.x runtime install marker for x64 lives at
    /// <c>SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64</c>.
    /// A DWORD <c>Installed</c> value of <c>1</c> is the common marker; some installs expose
    /// a <c>Major</c> DWORD value instead. We accept a positive installed flag
    /// or major >= 14 (VC++ 2015-2022); otherwise we try to parse the <c>Version</c> registry
    /// string.
    /// </remarks>
    private static bool IsVcRedistInstalled()
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
            // A missing x64 key means not installed; no other location is consulted.
            if (key is null)
                return false;

            object? flag = key.GetValue("Installed");
            if (flag is int intFlag)
            {
                if (intFlag == 1)
                    return true;
            }

            // An Installed DWORD of 0 does not reject. The check falls through to Major and then
            // Version, so any one of the three markers is enough.
            object? major = key.GetValue("Major");
            if (major is int majorVersion)
            {
                if (majorVersion >= 14) // VC14.x = VS 2015-2022 family
                    return true;
            }

            string? versionString = key.GetValue("Version") as string;
            // A leading v is trimmed: "v14.38.33130.00" parses as major 14. A missing or
            // non-string value is null here and skips the parse.
            if (versionString is not null
                && Version.TryParse(versionString.TrimStart('v', 'V'), out Version? version)
                && version.Major >= 14)
                return true;

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// If <paramref name="prereq"/> is a <c>dotnet&lt;digits&gt;</c> name specifying a .NET (Core)
    /// Runtime major version (e.g. <c>dotnet8</c>, <c>dotnet6</c>) — sets <paramref name="major"/>
    /// to that version.
    /// </summary>
    private static bool TryParseDotnetMajor(string prereq, out int major)
    {
        major = 0;
        if (string.IsNullOrEmpty(prereq)
            || !prereq.StartsWith("dotnet", StringComparison.OrdinalIgnoreCase))
            return false;
        string suffix = prereq["dotnet".Length..];
        // Same rule as the Java parse: "dotnet8" gives 8, while "dotnet" and "dotnet0" give false.
        // "dotnet48" gives 48, which is why callers test that name first.
        return suffix.Length > 0 && int.TryParse(suffix, out major) && major > 0;
    }

    /// <remarks>
    /// A deliberate fast folder-existence check: any folder whose name matches <c>{major}.*</c>
    /// under either standard shared-runtime location counts
    /// (e.g. <c>dotnet6</c> matches <c>6.0.36</c>).
    /// </remarks>
    private static bool IsDotnetRuntimeInstalled(int major)
    {
        foreach (string dir in DotnetSharedRuntimeDirs())
        {
            try
            {
                // The pattern needs a dot right after the major number. For major 8, "8.*" matches
                // 8.0.11 but not 18.0.0 or 80.0.0. A folder that exists but can't be listed is
                // skipped, and the next location is tried.
                if (Directory.Exists(dir)
                    && Directory.GetDirectories(dir, $"{major}.*").Length > 0)
                    return true;
            }
            catch { }
        }
        return false;
    }

    private static string[] DotnetSharedRuntimeDirs()
    {
        // Both the machine-wide Program Files install and a per-user .dotnet folder in the profile
        // count. Either one holding a matching version folder is enough.
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return
        [
            Path.Combine(programFiles, "dotnet", "shared", "Microsoft.NETCore.App"),
            Path.Combine(userProfile, ".dotnet", "shared", "Microsoft.NETCore.App"),
        ];
    }

    /// <summary>
    /// Best-effort install of the .NET (Core) Runtime for a given major version (x64),
    /// <paramref name="major"/>, from Microsoft's official <c>https://aka.ms/dotnet/{M}.0/dotnet-runtime-win-x64.exe</c>
    /// link — launched elevated via the <c>runas</c> verb with <c>/quiet /norestart</c>, like this
    /// class's other downloaded-and-run-elevated executables.
    /// </summary>
    private static async Task<bool> EnsureDotnetRuntimeAsync(int major, Action<string>? status)
    {
        if (IsDotnetRuntimeInstalled(major))
        {
            status?.Invoke($".NET {major} Runtime already installed.");
            return true;
        }

        string? exePath = null;
        try
        {
            status?.Invoke($"Downloading the .NET {major} Runtime (x64)…");
            // The format argument fills the link's version segment, so major 8 requests the 8.0
            // runtime installer.
            exePath = await DownloadToTempFileAsync(string.Format(DotnetRuntimeUrlTemplate, major), ".exe",
                $".NET {major} Runtime", status);
            if (exePath is null)
                return false;

            status?.Invoke($"Installing the .NET {major} Runtime — accept the UAC prompt…");
            int? exitCode = RunElevatedAndWait(exePath, "/quiet /norestart", $".NET {major} Runtime", status);
            if (exitCode is null)
                return false;
            // 3010 means success with a reboot pending. It is accepted only if the re-check below
            // also finds the runtime.
            if (exitCode != 0 && exitCode != 3010)
            {
                status?.Invoke($".NET {major} Runtime installer exited with code {exitCode}.");
                return false;
            }

            // The folders are re-checked after a clean exit; an exit code of 0 alone is not taken
            // as proof.
            if (IsDotnetRuntimeInstalled(major))
            {
                status?.Invoke($".NET {major} Runtime installed.");
                return true;
            }

            status?.Invoke($"The .NET {major} Runtime installer finished but the runtime still isn't detected.");
            return false;
        }
        catch (Exception e)
        {
            status?.Invoke($"Could not install the .NET {major} Runtime: {e.Message}");
            return false;
        }
        finally
        {
            if (exePath is not null)
            {
                try { File.Delete(exePath); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Best-effort install of .NET Framework 4.8 when IsDotNet48Installed() is false.
    /// Downloads the official Microsoft installer from a fixed https URL and runs it
    /// elevated (/q /norestart — no reboot forced), with one temp file and a 600 s wait.
    /// On failure the method returns false and reports a manual-install note with the official
    /// link instead of dropping the game.
    /// </summary>
    private static async Task<bool> EnsureDotnet48Async(Action<string>? status)
    {
        if (IsDotNet48Installed())
        {
            status?.Invoke(".NET Framework 4.8 already installed.");
            return true;
        }

        // ── Preflight graceful-degrade: https-URL reachability ──
        if (!await IsUrlReachableAsync(Dotnet48Url))
        {
            status?.Invoke($".NET Framework 4.8 is required but couldn't be auto-installed — " +
                $"install it from {Dotnet48GuideUrl} then launch.");
            return false;
        }

        // ── Download to a unique temp file ──
        string? exePath = null;
        try
        {
            status?.Invoke("Downloading the .NET Framework 4.8 installer…");
            exePath = await DownloadToTempFileAsync(Dotnet48Url, ".exe", ".NET Framework 4.8", status);
            // Null here means only a non-HTTPS URL or a non-success status; other download errors
            // reach the catch below.
            if (exePath is null)
            {
                status?.Invoke($".NET Framework 4.8 is required but couldn't be downloaded — " +
                    $"install it from {Dotnet48GuideUrl} then launch.");
                return false;
            }

            // ── Run the official installer elevated ──
            status?.Invoke("Installing .NET Framework 4.8 — accept the UAC prompt…");
            // Waits up to 600 s instead of the 180 s default.
            int? exitCode = RunElevatedAndWait(exePath, "/q /norestart",
                ".NET Framework 4.8", status, timeoutMs: 600_000); // hard 600 s bound
            if (exitCode is null)
            {
                status?.Invoke($".NET Framework 4.8 is required but the installer could not run — " +
                    $"install it from {Dotnet48GuideUrl} then launch.");
                return false;
            }
            if (exitCode != 0 && exitCode != 3010) // 3010 = success, reboot recommended
            {
                status?.Invoke($".NET Framework 4.8 installer exited with code {exitCode} — " +
                    $"install it manually from {Dotnet48GuideUrl} if problems persist.");
                return false;
            }

            if (IsDotNet48Installed())
            {
                status?.Invoke(".NET Framework 4.8 installed.");
                return true;
            }

            status?.Invoke($"The .NET Framework 4.8 installer finished but still isn't detected — " +
                $"install it manually from {Dotnet48GuideUrl} if problems persist.");
            return false;
        }
        catch (Exception e)
        {
            status?.Invoke($"Could not install .NET Framework 4.8: {e.Message} — " +
                $"install it from {Dotnet48GuideUrl}.");
            return false;
        }
        finally
        {
            if (exePath is not null)
            {
                try { File.Delete(exePath); } catch { }
            }
        }
    }

    /// <summary>True when the NDP v4 Full registry key reports a Release of at least 528040 (.NET Framework 4.8).</summary>
    private static bool IsDotNet48Installed()
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key =
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
            if (key is null)
                return false;

            object? release = key.GetValue("Release");
            // Release must be a DWORD; a missing value or another type fails. 528040 is the lowest
            // 4.8 value, so later 4.x releases, which report higher numbers, pass as well.
            return release is int r && r >= 528040;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Best-effort install of the official Microsoft DirectX End-User Runtime (June 2010)
    /// when <see cref="IsDirectXInstalled"/> is false.
    /// </summary>
    /// <remarks>
    /// The official redistributable is a self-extracting archive, not an MSI, so there's no
    /// msiexec /quiet path. Instead: download the redistributable to a unique temp file, extract
    /// it with /Q into a dedicated temp folder, then run DXSETUP.exe /silent elevated.
    /// Temp files (archive and extract folder) are always cleaned up in a finally block.
    /// The download URL's reachability is checked first, so a blocked/unreachable URL fails fast
    /// with its own clear note.
    /// </remarks>
    private static async Task<bool> EnsureDirectXAsync(Action<string>? status)
    {
        if (IsDirectXInstalled())
        {
            status?.Invoke("DirectX End-User Runtime already installed.");
            return true;
        }

        // ── Preflight graceful-degrade: https-URL reachability ──
        if (!await IsUrlReachableAsync(DirectXUrl))
        {
            // A failed HEAD stops before any download, and the note carries the manual download
            // page.
            status?.Invoke($"DirectX End-User Runtime is required but couldn't be auto-installed — " +
                $"install it from {DirectXGuideUrl} then launch.");
            return false;
        }

        // ── Download to a unique temp file ──
        string? archivePath = null;
        string? extractDir = null;
        try
        {
            status?.Invoke("Downloading the DirectX End-User Runtime (June 2010)…");
            archivePath = await DownloadToTempFileAsync(DirectXUrl, ".exe", "DirectX End-User Runtime", status);
            if (archivePath is null)
            {
                status?.Invoke($"DirectX End-User Runtime is required but couldn't be downloaded — " +
                    $"install it from {DirectXGuideUrl} then launch.");
                return false;
            }

            // ── Unique per-run extract target folder under %TEMP% ──
            extractDir = Path.Combine(
                Path.GetTempPath(),
                $"fenrania_dxredist_{Guid.NewGuid():N}");
            Directory.CreateDirectory(extractDir);

            // ── Extract the redistributable's payload to that folder (no elevation) ──
            status?.Invoke("Extracting the DirectX redistributable…");

            // Extraction runs without runas, so no UAC prompt appears yet. The folder is quoted
            // because the temp path can contain spaces.
            var extractPsi = new ProcessStartInfo(archivePath)
            {
                Arguments = $"/Q /T:\"{extractDir}\"",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            Process? extractProc;
            try
            {
                extractProc = Process.Start(extractPsi);
            }
            catch (Exception e)
            {
                status?.Invoke($"Could not extract the DirectX redistributable: {e.Message} — " +
                    $"install it from {DirectXGuideUrl} then launch.");
                return false;
            }

            if (extractProc is null)
            {
                status?.Invoke("Could not extract the DirectX redistributable — " +
                    $"install it from {DirectXGuideUrl} then launch.");
                return false;
            }

            using (extractProc)
            {
                if (!extractProc.WaitForExit(120_000))
                {
                    status?.Invoke("Timed out extracting the DirectX redistributable — " +
                        $"install it from {DirectXGuideUrl} then launch.");
                    return false;
                }
                // Only exit code 0 counts for the extractor; 3010 is accepted only from DXSETUP
                // below.
                if (extractProc.ExitCode != 0)
                {
                    status?.Invoke($"DirectX extraction exited with code {extractProc.ExitCode} — " +
                        $"install it from {DirectXGuideUrl} then launch.");
                    return false;
                }
            }

            string dxSetupPath = Path.Combine(extractDir, "DXSETUP.exe");
            // DXSETUP.exe is expected at the top of the extract folder and is not searched for in
            // subfolders.
            if (!File.Exists(dxSetupPath))
            {
                status?.Invoke("The DirectX redistributable didn't extract DXSETUP.exe as expected — " +
                    $"install it from {DirectXGuideUrl} then launch.");
                return false;
            }

            // ── Run DXSETUP.exe /silent elevated ──
            status?.Invoke("Installing the DirectX End-User Runtime — accept the UAC prompt…");
            int? installExit = RunElevatedAndWait(dxSetupPath, "/silent",
                "DirectX End-User Runtime", status);
            if (installExit is null)
            {
                status?.Invoke("DirectX End-User Runtime is required but the installer could not run — " +
                    $"install it from {DirectXGuideUrl} then launch.");
                return false;
            }
            if (installExit != 0 && installExit != 3010) // 3010 = success, reboot recommended
            {
                status?.Invoke($"DirectX installer exited with code {installExit} — " +
                    $"install it from {DirectXGuideUrl} then launch.");
                return false;
            }

            // Success rests on DXSETUP's exit code alone; d3dx9_43.dll is not re-checked here.
            status?.Invoke("DirectX End-User Runtime installed.");
            return true;
        }
        catch (Exception e)
        {
            status?.Invoke($"Could not install the DirectX End-User Runtime: {e.Message} — " +
                $"install it from {DirectXGuideUrl}.");
            return false;
        }
        finally
        {
            // Archive and extract folder cleanup.
            if (archivePath is not null)
            {
                try { File.Delete(archivePath); } catch { }
            }
            if (extractDir is not null)
            {
                // The recursive delete removes the whole unpacked payload. If it fails, for
                // instance while a file is still locked, the folder stays in the temp directory.
                try { Directory.Delete(extractDir, recursive: true); } catch { }
            }
        }
    }

    /// <summary>
    /// Checks whether the DirectX End-User Runtime (June 2010) is already installed:
    /// presence of d3dx9_43.dll in the system directory
    /// (resolved via Environment.SpecialFolder.System).
    /// </summary>
    private static bool IsDirectXInstalled()
    {
        try
        {
            string system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // The presence of this one file stands for the whole June 2010 runtime.
            return File.Exists(Path.Combine(system32, "d3dx9_43.dll"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a usable Java runtime with at least <paramref name="minMajor"/> as its major
    /// version. Priority, in order: `java` on PATH, then <c>JAVA_HOME</c>, then the
    /// portable copy this prereq caches under <see cref="FenraniaCacheRoot"/>\runtimes\jre-&lt;N&gt; for that version,
    /// then — only if none of those qualifies — a portable
    /// Adoptium (<c>api.adoptium.net</c>) Temurin JRE download/extract. Touches no system-wide
    /// <c>PATH</c>/<c>JAVA_HOME</c>; this class only *resolves* a JRE, never sets either.
    /// </summary>
    /// <remarks>
    /// The version of a PATH or JAVA_HOME candidate is read by spawning `java -version`
    /// (redirected output) with a bounded wait. A single
    /// <see cref="SemaphoreSlim"/> per <paramref name="minMajor"/> means two callers ensuring the
    /// same major version at once don't both download/extract it — the second waits, sees it cached,
    /// and returns it without a second download.
    /// </remarks>
    public static async Task<string?> EnsureJavaAsync(int minMajor, Action<string>? status)
    {
        try
        {
            // 1. `java` on PATH, if it's already at least the requested major version.
            string? pathJava = FindJavaOnPath();
            // A java on PATH that is too old, or whose version can't be read, is passed over
            // rather than failing. Any newer major satisfies the request.
            if (pathJava is not null)
            {
                int? major = await GetJavaMajorVersionAsync(pathJava);
                if (major is { } m && m >= minMajor)
                {
                    status?.Invoke($"Using Java {m} on PATH.");
                    return pathJava;
                }
            }

            // 2. JAVA_HOME.
            string? javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrWhiteSpace(javaHome))
            {
                string exe = Path.Combine(javaHome, "bin", "java.exe");
                if (File.Exists(exe))
                {
                    int? major = await GetJavaMajorVersionAsync(exe);
                    if (major is { } m && m >= minMajor)
                    {
                        status?.Invoke($"Using Java {m} from JAVA_HOME.");
                        return exe;
                    }
                }
            }

            // 3. Cached copy, else download — at most one per major version at a time.
            SemaphoreSlim gate = JreProvisionLocks.GetOrAdd(minMajor, _ => new SemaphoreSlim(1, 1));
            // Only the cache lookup and download run under the lock; PATH and JAVA_HOME are
            // checked outside it. A caller that waited here finds the marker the first caller
            // wrote and returns the cached exe.
            await gate.WaitAsync();
            try
            {
                // The cache holds exactly the requested major, so java17 and java21 use separate
                // folders and separate locks.
                string? cached = FindCachedJava(minMajor);
                if (cached is not null)
                {
                    status?.Invoke($"Using the cached Java {minMajor} runtime.");
                    return cached;
                }
                status?.Invoke($"Downloading a portable Java {minMajor} runtime (Adoptium Temurin)…");
                return await DownloadAndInstallPortableJreAsync(minMajor, status);
            }
            finally
            {
                // Released even when the download throws, so a failed attempt never leaves later
                // callers for that version waiting.
                gate.Release();
            }
        }
        catch (Exception e)
        {
            // Any unexpected failure gives null, which EnsureAsync reports as false.
            status?.Invoke($"Could not resolve a Java {minMajor}+ runtime: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The per-user, app-owned cache directory for a portable Java JRE at one specific major
    /// version — <c>runtimes\jre-&lt;major&gt;</c> under <see cref="FenraniaCacheRoot"/> — keyed on that version
    /// number so games needing different versions coexist without clobbering one another's runtime or
    /// re-downloading. Not system-wide (never touches <c>PATH</c>/<c>JAVA_HOME</c>).
    /// </summary>
    private static string SharedJreDir(int major)
        => Path.Combine(FenraniaCacheRoot.Root(), "runtimes", $"jre-{major}");

    /// <remarks>
    /// <see cref="JreReadyMarkerFileName"/> is written last (once java.exe is confirmed) — a
    /// directory with java.exe present but no marker was left mid-extraction and is never
    /// trusted, so the next caller re-extracts over the top rather than trusting a torn tree.
    /// </remarks>
    private static string? FindCachedJava(int major)
    {
        try
        {
            string dir = SharedJreDir(major);
            string java = Path.Combine(dir, "bin", "java.exe");
            string marker = Path.Combine(dir, JreReadyMarkerFileName);
            // Both java.exe and the ready marker must exist. java.exe alone means an extraction or
            // copy that didn't finish.
            return File.Exists(java) && File.Exists(marker) ? java : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Searches each <c>PATH</c> entry, in order, for <c>java.exe</c> — a bare file-existence check only, no
    /// <c>Process.Start</c>. This only finds a candidate; its version is checked afterward by
    /// <see cref="GetJavaMajorVersionAsync"/>.
    /// </summary>
    private static string? FindJavaOnPath()
    {
        try
        {
            string pathValue = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Only the first java.exe found is returned. If it is too old, EnsureJavaAsync goes on
            // to JAVA_HOME, and later PATH entries are not tried.
            foreach (string dir in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    // Spaces and quotes around an entry are stripped so a quoted folder still
                    // resolves. An entry that Path.Combine or File.Exists rejects is skipped.
                    string candidate = Path.Combine(dir.Trim().Trim('"'), "java.exe");
                    if (File.Exists(candidate))
                        return candidate;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The synchronous "is some Java on disk already at least this major version" check
    /// <see cref="IsSatisfied"/> uses — weaker than <see cref="EnsureJavaAsync"/>: besides the
    /// cached copy, it only reads a <c>release</c> file's declared <c>JAVA_VERSION</c> (for
    /// <c>JAVA_HOME</c>, then each <c>PATH</c> entry holding a <c>java.exe</c>), never spawning
    /// <c>java</c>.
    /// </summary>
    /// <remarks>
    /// Legacy 1.x-style version strings (e.g. <c>1.8.0_332</c>) map through the usual
    /// "1.N" = major N rule.
    /// </remarks>
    private static string? FindJavaFast(int minMajor)
    {
        // Checked in the opposite order from EnsureJavaAsync: the cache first, then JAVA_HOME,
        // then PATH. Only the jre-<minMajor> folder for exactly this number is looked at, so a
        // cached jre-21 doesn't satisfy java17 here.
        string? cached = FindCachedJava(minMajor);
        if (cached is not null)
            return cached;

        try
        {
            string? javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrWhiteSpace(javaHome))
            {
                string exe = Path.Combine(javaHome, "bin", "java.exe");
                // JAVA_HOME qualifies only when bin\java.exe exists and the release file declares
                // a high enough version. A missing release file counts as 0.
                if (File.Exists(exe) && (ReadReleaseMajorVersion(javaHome) ?? 0) >= minMajor)
                    return exe;
            }
        }
        catch { }

        try
        {
            string pathValue = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Unlike FindJavaOnPath, every PATH entry is tried, so a newer JDK later in PATH can
            // qualify after an older one.
            foreach (string dir in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                try
                {
                    string trimmed = dir.Trim().Trim('"');
                    string candidate = Path.Combine(trimmed, "java.exe");
                    if (!File.Exists(candidate))
                        continue;

                    // A PATH entry is normally a JDK's own bin folder; its enclosing folder holds
                    // that JDK's own release file.
                    string? parent = Path.GetDirectoryName(trimmed);
                    // A java.exe on PATH whose parent folder has no readable release file never
                    // qualifies here, even if it would run. Only EnsureJavaAsync spawns java to
                    // find out.
                    if (parent is not null && (ReadReleaseMajorVersion(parent) ?? 0) >= minMajor)
                        return candidate;
                }
                catch { }
            }
        }
        catch { }

        return null;
    }

    private static int? ReadReleaseMajorVersion(string javaHomeDir)
    {
        try
        {
            string releaseFile = Path.Combine(javaHomeDir, "release");
            if (!File.Exists(releaseFile))
                return null;

            // Only the first JAVA_VERSION= line counts, with quotes stripped:
            // JAVA_VERSION="17.0.10" gives 17. No such line, or no release file, gives null.
            foreach (string line in File.ReadLines(releaseFile))
            {
                const string prefix = "JAVA_VERSION=";
                if (line.StartsWith(prefix, StringComparison.Ordinal))
                    return ParseJavaMajor(line[prefix.Length..].Trim().Trim('"'));
            }
            return null;
        }
        catch { return null; }
    }

    /// <remarks>
    /// Guarded subprocess execution: a 10-second <see cref="CancellationTokenSource"/>
    /// timeout passed to the wait, UseShellExecute=false + CreateNoWindow=true and
    /// both redirected output streams read; an exception or timeout yields null
    /// ("major version unknown") rather than aborting resolution.
    /// </remarks>
    private static async Task<int?> GetJavaMajorVersionAsync(string javaExePath)
    {
        try
        {
            var psi = new ProcessStartInfo(javaExePath)
            {
                Arguments = "-version",
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };

            using Process? proc = Process.Start(psi);
            if (proc is null)
                return null;

            // Both redirected streams are drained before waiting. A child that fills a pipe buffer
            // nobody reads would block, and the wait would then end only by timeout.
            Task<string> stderrTask = proc.StandardError.ReadToEndAsync();
            Task<string> stdoutTask = proc.StandardOutput.ReadToEndAsync();

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                // On the 10-second timeout the whole process tree is killed so a hung java.exe
                // doesn't outlive the check. The caller treats null as "version unknown" and moves
                // on to the next candidate.
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return null;
            }

            // These are awaited only after exit, so each task holds the complete output.
            string stderr = await stderrTask;
            string stdout = await stdoutTask;

            // `java -version` writes its version banner to stderr.
            return ParseJavaVersionOutput(stderr) ?? ParseJavaVersionOutput(stdout);
        }
        catch
        {
            return null;
        }
    }

    private static int? ParseJavaVersionOutput(string output)
    {
        // Takes the first quoted version: `openjdk version "17.0.10"` gives 17.0.10. Output with
        // no quoted version gives null.
        Match match = System.Text.RegularExpressions.Regex.Match(output ?? "", "version \"([^\"]+)\"");
        return match.Success ? ParseJavaMajor(match.Groups[1].Value) : null;
    }

    private static int? ParseJavaMajor(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;

        // Splitting on . - + and _ isolates the leading number, so "17.0.10+7" gives 17 and
        // "21-ea" gives 21.
        string[] parts = version.Split('.', '-', '+', '_');
        // A non-numeric first part, such as "ea", yields null.
        if (parts.Length == 0 || !int.TryParse(parts[0], out int first))
            return null;

        // Legacy "1.x" version strings (java.version=1.8.0_342) mean major 8.
        if (first == 1 && parts.Length > 1 && int.TryParse(parts[1], out int legacyMajor))
            return legacyMajor;

        // A lone "1" with nothing after it returns 1, since the legacy rule needs a second part.
        return first;
    }

    /// <summary>
    /// Fetches Adoptium's official Temurin JRE x64 ZIP for Windows and extracts it into
    /// <see cref="SharedJreDir"/> for version <paramref name="minMajor"/> — no installer UI to drive
    /// (unlike <see cref="EnsureXna40Async"/> or an MSI), so this is just download + <c>ZipFile</c>
    /// extraction. Returns null (with a status note) if the download, extraction, or final
    /// verification fails.
    /// </summary>
    /// <remarks>
    /// A separate staging directory for extraction (always deleted afterwards), a promote by
    /// <see cref="Directory.Move"/> into <see cref="SharedJreDir"/> for the requested version
    /// (with a recursive copy as fallback), a final java.exe existence check and then a
    /// <see cref="JreReadyMarkerFileName"/> marker. No PATH/JAVA_HOME mutation anywhere.
    /// Callers serialize per major version (<see cref="JreProvisionLocks"/>).
    /// </remarks>
    private static async Task<string?> DownloadAndInstallPortableJreAsync(int minMajor, Action<string>? status)
    {
        // The destination is fixed up front, but the existing cache folder is only touched at the
        // delete just before the promote. A failed download or extract leaves it as it was.
        string cacheDir = SharedJreDir(minMajor);
        string? zipPath = null;
        string? stagingDir = null;
        try
        {
            if (!Uri.TryCreate(string.Format(AdoptiumUrlTemplate, minMajor), UriKind.Absolute, out Uri? uri)
                || uri.Scheme != Uri.UriSchemeHttps)
            {
                status?.Invoke($"Could not download the Java {minMajor} runtime: invalid download URL.");
                return null;
            }

            // Unique archive filename so two concurrent JRE downloads can never share one file.
            zipPath = Path.Combine(
                Path.GetTempPath(),
                $"fenrania_jre{minMajor}_{Guid.NewGuid():N}.zip");

            using (HttpResponseMessage response =
                   await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode)
                {
                    status?.Invoke($"Could not download the Java {minMajor} runtime (HTTP {(int)response.StatusCode}).");
                    return null;
                }

                await using Stream httpStream = await response.Content.ReadAsStreamAsync();
                await using FileStream fileStream = File.Create(zipPath);
                await httpStream.CopyToAsync(fileStream);
            }

            status?.Invoke($"Extracting the Java {minMajor} runtime…");

            // Extract to a staging directory first so a failed extract never leaves a
            // half-populated cache behind.
            stagingDir = Path.Combine(Path.GetTempPath(), $"fenrania_jre{minMajor}_stage_{Guid.NewGuid():N}");
            // ExtractToDirectory throws rather than overwrite an existing file. The fresh
            // GUID-named staging folder never holds any.
            ZipFile.ExtractToDirectory(zipPath, stagingDir);

            // The archive's root folder is named after the JRE release (e.g. jdk-17.0.10+7-jre),
            // not a stable name, so locate java.exe first and step up from its bin folder.
            string? javaExe = Directory.GetFiles(stagingDir, "java.exe", SearchOption.AllDirectories)
                .FirstOrDefault(p => string.Equals(
                    Path.GetFileName(Path.GetDirectoryName(p)), "bin", StringComparison.OrdinalIgnoreCase));
            // The first java.exe whose folder is named bin is taken. A java.exe elsewhere in the
            // archive is ignored.
            if (javaExe is null)
            {
                status?.Invoke($"The downloaded Java {minMajor} runtime archive didn't contain a java.exe.");
                return null;
            }

            // The JRE root is two levels up from java.exe. For example,
            // stage\jdk-17.0.10+7-jre\bin\java.exe gives stage\jdk-17.0.10+7-jre. If java.exe sits
            // directly in stage\bin, the staging folder itself is the root and gets moved whole.
            string? jreRoot = Path.GetDirectoryName(Path.GetDirectoryName(javaExe));
            if (jreRoot is null)
            {
                status?.Invoke($"Could not locate the extracted Java {minMajor} runtime's root folder.");
                return null;
            }

            // Ensure the runtimes/ parent exists, then promote the extracted root into the versioned
            // cache folder.
            string? cacheParent = Path.GetDirectoryName(cacheDir);
            if (cacheParent is not null)
                Directory.CreateDirectory(cacheParent);

            // Directory.Move throws when the destination already exists, so a stale or torn cache
            // folder is removed first. If that delete fails, the Move throws and the recursive
            // copy below writes over the leftovers instead.
            if (Directory.Exists(cacheDir))
            {
                try { Directory.Delete(cacheDir, recursive: true); }
                catch { }
            }

            try
            {
                // A Move is a rename when both folders are on the same volume. It throws when the
                // temp folder and the cache sit on different volumes, and the copy then takes
                // over.
                Directory.Move(jreRoot, cacheDir);
            }
            catch
            {
                // Move failed (e.g. across volumes, or the destination couldn't be cleared) — fall
                // back to a recursive copy.
                CopyDirectoryRecursive(jreRoot, cacheDir);
            }

            string cachedJreExe = Path.Combine(cacheDir, "bin", "java.exe");
            // If the marker write fails, the exe is still returned. FindCachedJava will not trust
            // the folder without the marker, though, so the next caller downloads again.
            if (File.Exists(cachedJreExe))
            {
                // Final marker written only after the promote+existence check succeeds.
                try { File.WriteAllText(Path.Combine(cacheDir, JreReadyMarkerFileName),
                    DateTime.UtcNow.ToString("o")); }
                catch { }
                status?.Invoke($"Java {minMajor} runtime ready.");
                return cachedJreExe;
            }

            status?.Invoke($"The Java {minMajor} runtime finished installing but java.exe still isn't where expected.");
            return null;
        }
        catch (Exception e)
        {
            status?.Invoke($"Could not install the Java {minMajor} runtime: {e.Message}");
            return null;
        }
        finally
        {
            if (zipPath is not null)
            {
                try { File.Delete(zipPath); }
                catch { }
            }
            // The Exists check covers two cases: an extract that failed before creating the
            // folder, and a jreRoot that was the staging folder itself and has already been moved
            // away.
            if (stagingDir is not null && Directory.Exists(stagingDir))
            {
                try { Directory.Delete(stagingDir, recursive: true); }
                catch { }
            }
        }
    }

    /// <summary>
    /// A recursive copy fallback used only when <see cref="Directory.Move"/> fails
    /// (see <see cref="DownloadAndInstallPortableJreAsync"/>).
    /// Re-running it against the same dest overwrites the same files again.
    /// </summary>
    private static void CopyDirectoryRecursive(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        // Same-named files in the destination are overwritten. Files the source lacks are kept.
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (string subDir in Directory.GetDirectories(sourceDir))
        {
            string destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
            CopyDirectoryRecursive(subDir, destSubDir);
        }
    }

    /// <summary>
    /// Downloads <paramref name="url"/> into a unique temp file under the system temp folder,
    /// with the caller-specified <paramref name="extension"/>, and returns its path.
    /// <paramref name="url"/> is a fixed constant at every call site here.
    /// </summary>
    /// <remarks>
    /// Null (with a status note) for a non-HTTPS URL or a non-success HTTP status; other errors
    /// propagate to the caller. The caller deletes the file once the installer has run.
    /// </remarks>
    private static async Task<string?> DownloadToTempFileAsync(string url, string extension, string friendlyName, Action<string>? status)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                status?.Invoke("Could not install " + friendlyName + ": invalid download URL.");
                return null;
            }

            string path = Path.Combine(
                Path.GetTempPath(),
                $"fenrania_{Guid.NewGuid():N}{extension}");

        using HttpResponseMessage response =
            await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        // On a non-success status the temp file hasn't been created yet, so null leaves the caller
        // nothing to delete.
        if (!response.IsSuccessStatusCode)
        {
            status?.Invoke($"Could not download the {friendlyName} installer (HTTP {(int)response.StatusCode}).");
            return null;
        }

        await using Stream httpStream = await response.Content.ReadAsStreamAsync();
        await using FileStream fileStream = File.Create(path);
        await httpStream.CopyToAsync(fileStream);
        // The file stream is disposed before the returned task completes, so the caller runs a
        // complete, closed file.
        return path;
    }

    /// <summary>
    /// Launches <paramref name="fileName"/> elevated via the <c>runas</c> verb (so the UAC
    /// prompt appears) with the given arguments, waits for it to exit, and returns its exit
    /// code, or null (with a status note) if it couldn't be started or didn't finish in time.
    /// </summary>
    private static int? RunElevatedAndWait(string fileName, string arguments, string friendlyName, Action<string>? status, int timeoutMs = 180_000)
    {
        // The runas verb only takes effect with UseShellExecute set to true. The shell then shows
        // the UAC prompt before the process starts.
        var psi = new ProcessStartInfo(fileName)
        {
            Arguments = arguments,
            Verb = "runas",
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        Process? proc;
        try
        {
            // With shell execution, Process.Start can return null when no new process is started;
            // that case is handled below.
            proc = Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception w)
        {
            // Only the NotElevated class gets the approval wording. Every other native error
            // reports the exception text.
            if (PrereqOutcome.Classify(w.NativeErrorCode) == PrereqResult.NotElevated)
                status?.Invoke(friendlyName + " needs administrator approval to install. "
                               + "Approve the prompt, or install it manually, then retry.");
            else
                status?.Invoke("Could not start the " + friendlyName + " installer: " + w.Message);
            return null;
        }
        catch (Exception e)
        {
            status?.Invoke("Could not start the " + friendlyName + " installer: " + e.Message);
            return null;
        }

        if (proc is null)
        {
            status?.Invoke("Could not start the " + friendlyName + " installer.");
            return null;
        }

        using (proc)
        {
            // This blocks the calling thread for up to timeoutMs, 180 s by default. On timeout the
            // installer is left running; only the wait is given up.
            if (!proc.WaitForExit(timeoutMs))
            {
                status?.Invoke("Timed out waiting for the " + friendlyName + " installer.");
                return null;
            }

            // The raw exit code is returned, and each caller decides which codes count as success.
            return proc.ExitCode;
        }
    }

    /// <summary>
    /// True only when the URL is an https:// URL and an HTTP HEAD request
    /// returns success (2xx); false otherwise, including for any non-HTTPS URL (never
    /// requested at all).
    /// </summary>
    /// <remarks>
    /// Used only as a graceful-degrade pre-check before committing to the full
    /// download/extract flow, so a blocked official URL fails fast with its own clear note.
    /// </remarks>
    private static async Task<bool> IsUrlReachableAsync(string url)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                || uri.Scheme != Uri.UriSchemeHttps)
            {
                // A non-HTTPS URL never goes on the wire.
                return false;
            }

            using var request = new HttpRequestMessage(HttpMethod.Head, uri);
            using HttpResponseMessage response =
                await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            // Only a 2xx answer to the HEAD request counts. Any exception, including the client
            // timeout or a name-resolution failure, reads as unreachable.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // A generous timeout so a slow connection isn't the reason an install falls back to manual.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// One semaphore per requested Java major version — a second caller ensuring the *same*
    /// version waits here (then re-checks the cache rather than downloading a second
    /// copy); a caller wanting a *different* version gets its own semaphore, so they resolve
    /// independently.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, SemaphoreSlim>
        JreProvisionLocks = new();
}
