using System.ComponentModel;
using System.Diagnostics;
using Fenrania.Core.Firewall;

namespace Fenrania.App.Services;

/// <summary>Applies inbound allow rules to Windows Firewall through one elevated netsh batch.</summary>
public static class FirewallManager
{
    /// <summary>
    /// True when every rule was added. False when the user declined the UAC prompt or netsh
    /// failed. One batch means one prompt however many servers there are.
    /// </summary>
    public static bool EnsureRules(IReadOnlyList<FirewallRuleSpec> specs)
    {
        var script = Path.Combine(Path.GetTempPath(), $"fenrania-firewall-{Guid.NewGuid():N}.cmd");
        var lines = new List<string> { "@echo off", "set FAIL=0" };
        foreach (var spec in specs)
        {
            var netsh = NetshCommand.Lines(spec);
            // The first line deletes the rule by name; deleting one that isn't there fails
            // harmlessly, so only a failed add counts.
            lines.Add($"netsh {netsh[0]} >nul 2>&1");
            lines.AddRange(netsh.Skip(1).Select(add => $"netsh {add} >nul || set FAIL=1"));
        }
        lines.Add("exit /b %FAIL%");
        try
        {
            File.WriteAllLines(script, lines);
            using var p = Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (p is null) return false;
            p.WaitForExit();
            return p.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            // ERROR_CANCELLED: the UAC prompt was declined.
            return false;
        }
        finally
        {
            try { File.Delete(script); } catch { }
        }
    }
}
