/*
 * Reads the middle segment of a dot-separated three-part token as base64url JSON to get its exp
 * expiry and its effective capability flags. TryParse returns false, with Free caps and a default
 * expiry, on any malformed input.
 */
namespace Fenrania.Core.Account;

using System.Text;
using System.Text.Json;

public static class GraceToken
{

    public static bool TryParse(string jwt, out EffectiveCaps effective, out DateTime expUtc)
    {
        effective = EffectiveCaps.Free;
        expUtc = default;
        if (string.IsNullOrEmpty(jwt)) return false;
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3) return false;
            var payloadBytes = Base64UrlDecode(parts[1]);
            var payloadJson = Encoding.UTF8.GetString(payloadBytes);
            using var doc = JsonDocument.Parse(payloadJson);
            var root = doc.RootElement;
            // A payload without an integer exp is rejected; exp is read as Unix seconds and
            // converted to UTC.
            if (!root.TryGetProperty("exp", out var expEl) || !expEl.TryGetInt64(out var expSec)) return false;
            expUtc = DateTimeOffset.FromUnixTimeSeconds(expSec).UtcDateTime;
            bool u = false, m = false, mo = false, c = false;
            // A missing effective object is still accepted and leaves all four flags false.
            if (root.TryGetProperty("effective", out var eff) && eff.ValueKind == JsonValueKind.Object)
            {
                u = GetBool(eff, "unlimitedGames");
                m = GetBool(eff, "multiInstance");
                mo = GetBool(eff, "mobile");
                c = GetBool(eff, "cloudSupervisor");
            }
            effective = new EffectiveCaps(u, m, mo, c);
            return true;
        }
        catch { effective = EffectiveCaps.Free; expUtc = default; return false; }
    }

    static bool GetBool(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    static byte[] Base64UrlDecode(string input)
    {
        var s = input.Replace('-', '+').Replace('_', '/');
        // base64url omits padding, so it is restored from the length mod 4; for example, a
        // 6-character segment gets "==" appended. A remainder of 1 throws, which TryParse turns
        // into false.
        string padded = (s.Length % 4) switch
        {
            0 => s,
            2 => s + "==" ,
            3 => s + "=" ,
            _ => throw new FormatException("Invalid base64url segment length.")
        };
        return Convert.FromBase64String(padded);
    }
}
