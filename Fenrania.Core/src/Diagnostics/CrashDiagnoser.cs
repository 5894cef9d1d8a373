using System;
using System.Text.RegularExpressions;

namespace Fenrania.Core.Diagnostics;

/// <summary>
/// One-shot decoder from a frozen game's captured output to the prerequisite
/// it actually needs.
///
/// Reads only captured strings. Every matcher is guarded, so malformed
/// diagnosis input degrades to "no diagnosis" and never throws.
/// </summary>
public static class CrashDiagnoser
{
    public readonly record struct CrashDiagnosis(
        string PrereqId,
        string Message,
        int? RequiredMajor = null,
        bool LauncherEmbedded = false)
    {
        /// <summary>Prereqs id: a family discriminator, with a version for the dependency cases.</summary>
        public string PrereqId { get; init; } = PrereqId;

        /// <summary>Human-readable name of the missing prerequisite.</summary>
        public string Message { get; init; } = Message;

        /// <summary>Required major version for version cases; null otherwise.</summary>
        public int? RequiredMajor { get; init; } = RequiredMajor;

        /// <summary>
        /// True when the matched dependency is flagged as one the launcher embeds.
        /// </summary>
        public bool LauncherEmbedded { get; init; } = LauncherEmbedded;
    }

    /// <summary>
    /// IsMatch runs against the whole captured output and may throw; Diagnose swallows that and
    /// moves on to the next signature.
    /// </summary>
    private sealed record Signature(string PrereqId, string Message, Func<string, bool> IsMatch);

    private sealed record VersionDep(string NamePattern, string PrereqPrefix, string Label, bool LauncherEmbedded);

    // Ordered most-specific first; first match wins.
    private static readonly Signature[] Signatures = new Signature[]
    {
        new(
            "xna40",
            "the Microsoft XNA Framework 4.0 runtime",
            o => o.Contains("Could not load file or assembly 'Microsoft.Xna.Framework", StringComparison.OrdinalIgnoreCase)),
        new(
            "java",
            "a Java runtime",
            o => o.Contains("'java'", StringComparison.OrdinalIgnoreCase) && o.Contains("is not recognized", StringComparison.OrdinalIgnoreCase)
                || o.Contains("JAVA_HOME", StringComparison.Ordinal)
                || o.Contains("Unable to locate a Java Runtime", StringComparison.OrdinalIgnoreCase)),
        new(
            "dotnet48",
            ".NET Framework 4.8",
            o => o.Contains("v4.0.30319", StringComparison.OrdinalIgnoreCase)
                || o.Contains("mscoree", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(o, @"\.NET Framework[\s\S]{0,80}?(is not installed|could not be found)", RegexOptions.IgnoreCase)),
        new(
            "directx",
            "the DirectX End-User Runtime",
            o => Regex.IsMatch(o, @"d3dx9|d3dcompiler|xaudio|xinput", RegexOptions.IgnoreCase)),
        new(
            "vcredist",
            "the Visual C++ Redistributable",
            o => o.Contains("0xc000007b", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(o, @"VCRUNTIME|MSVCP|MSVCR|api-ms-win-crt", RegexOptions.IgnoreCase)),
    };

    // Version-gated: bounded number captured after a requires/needs phrase.
    private static readonly VersionDep[] VersionDeps = new VersionDep[]
    {
        new(@"java", "java", "Java", true),
        new(@"\.net(?:\s*(?:core|desktop|runtime))*", "dotnet", ".NET", false),
    };

    /// <summary>
    /// Decodes one probe attempt's output. Null when nothing matches.
    /// </summary>
    public static CrashDiagnosis? Diagnose(string output, int exitCode)
    {
        // Empty or null output carries nothing to match, and the exit code alone never yields a
        // diagnosis.
        if (string.IsNullOrEmpty(output))
        {
            return null;
        }

        // Version deps run before the plain signatures, so "requires Java 17" reports the exact
        // major rather than the generic "java" family.
        foreach (var dep in VersionDeps)
        {
            try
            {
                // Two alternatives capture the version: group 1 when a requires/needs phrase comes
                // up to 80 characters before the name, group 2 for the "N or above" form after it.
                // Doubled braces are literal quantifier braces inside the interpolated string.
                var re = new Regex(
                    $@"(?:(?:requires?|required|needs?|minimum|must[\s\S]{{0,24}}?install)[\s\S]{{0,80}}?{dep.NamePattern}\s*(?:version\s*)?v?(\d{{1,3}})" +
                    $@"|{dep.NamePattern}\s*(?:version\s*)?v?(\d{{1,3}})\s*(?:or|and)\s*(?:above|higher|newer|later|up))",
                    RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(200));

                foreach (Match m in re.Matches(output))
                {
                    var numText = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                    // Only majors 4 to 99 count, so a stray small number such as "1" or "2" after
                    // the name is skipped and the next match is tried; e.g. "requires Java 17"
                    // yields "java17" with RequiredMajor 17.
                    if (int.TryParse(numText, out var major) && major >= 4 && major <= 99)
                    {
                        return new CrashDiagnosis($"{dep.PrereqPrefix}{major}", $"{dep.Label} {major} or newer", major, dep.LauncherEmbedded);
                    }
                }
            }
            catch
            {
                // Bad pattern or regex timeout — skip this dep, never throw.
            }
        }

        // First match wins, so order matters: an XNA load failure also mentions the .NET Framework
        // and must be caught as XNA before "dotnet48" sees it.
        foreach (var sig in Signatures)
        {
            try
            {
                if (sig.IsMatch(output))
                {
                    // Signature hits never carry a version or the launcher-embedded flag.
                    return new CrashDiagnosis(sig.PrereqId, sig.Message);
                }
            }
            catch
            {
                // Defensive: a broken matcher must not take the probe down.
            }
        }

        return null;
    }
}
