/*
 * Fetches the account's entitlements from the platform API's /entitlements endpoint with a bearer
 * token and turns the JSON reply into an Entitlements record. FetchAsync makes the call and hands
 * each section to static helpers, which fall back to defaults for missing or wrongly typed fields.
 * A failed request, a null body or unreadable JSON yields null rather than an exception.
 */
namespace Fenrania.Core.Account;

using System.Text.Json;
using Fenrania.Core.Query;

public sealed class EntitlementClient
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private readonly IHttpGet _http;
    private readonly PlatformConfig _cfg;

    public EntitlementClient(IHttpGet http, PlatformConfig cfg)
    {
        _http = http;
        _cfg = cfg;
    }

    public async Task<Entitlements?> FetchAsync(string accessToken)
    {
        var headers = new Dictionary<string, string> { ["Authorization"] = "Bearer " + accessToken };
        string? body;
        // An exception from the request gives the same null as a null body, so callers get one
        // result for every failure to obtain a reply.
        try { body = await _http.GetAsync(_cfg.ApiBaseUrl + "/entitlements", headers, Timeout); }
        catch { return null; }
        if (body == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            bool ownsPro = BoolOrDefault(root, "ownsPro");
            string? proLicenseKey = StringOrNull(root, "proLicenseKey");
            string? grace = StringOrNull(root, "grace");
            var plus = ParsePlus(root);
            var effective = ParseEffective(root);
            // The account counts as banned if the banned flag is true or accountStatus is exactly
            // "revoked".
            bool banned = BoolOrDefault(root, "banned") || StringOrNull(root, "accountStatus") == "revoked";
            return new Entitlements(ownsPro, proLicenseKey, plus, effective, grace, banned);
        }
        catch { return null; }
    }

    static PlusInfo ParsePlus(JsonElement root)
    {
        // A missing or non-object plus section means no subscription: status None, with no period
        // end or price.
        if (!root.TryGetProperty("plus", out var plus) || plus.ValueKind != JsonValueKind.Object)
            return new PlusInfo(PlusStatus.None, null, null);
        var status = MapPlusStatus(StringOrNull(plus, "status"));
        string? peStr = StringOrNull(plus, "periodEnd");
        DateTime? periodEnd = null;
        // An unparseable periodEnd becomes null instead of failing the whole fetch.
        if (peStr != null && DateTime.TryParse(peStr, out var pe))
            periodEnd = pe;
        string? price = StringOrNull(plus, "price");
        return new PlusInfo(status, periodEnd, price);
    }

    static EffectiveCaps ParseEffective(JsonElement root)
    {
        if (!root.TryGetProperty("effective", out var eff) || eff.ValueKind != JsonValueKind.Object)
            return EffectiveCaps.Free;
        return new EffectiveCaps(
            BoolOrDefault(eff, "unlimitedGames"),
            BoolOrDefault(eff, "multiInstance"),
            BoolOrDefault(eff, "mobile"),
            BoolOrDefault(eff, "cloudSupervisor"));
    }

    static PlusStatus MapPlusStatus(string? raw) => raw switch
    {
        "active" => PlusStatus.Active,
        "past_due" => PlusStatus.PastDue,
        "canceled" => PlusStatus.Canceled,
        _ => PlusStatus.None
    };

    static bool BoolOrDefault(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False && v.GetBoolean();

    static string? StringOrNull(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : null;
}
