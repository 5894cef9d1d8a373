/*
 * Finds the current Bedrock Windows server release by reading a public JSON list of download
 * links, and downloads the chosen zip by streaming it into a file. Both calls block until the HTTP
 * request finishes.
 */
namespace Fenrania.Core.Update.Bedrock;

using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Resolves the latest Bedrock dedicated-server release from Mojang's official feed
/// (<c>net-secondary.web.minecraft-services.net/api/v1.0/download/links</c>): no auth, stable JSON.
/// Version is parsed from the filename in the download URL
/// (e.g. <c>bedrock-server-26.14.34.36.zip</c>); the URL is what's downloaded.
/// </summary>
public class MojangBedrockSource : IBedrockSource
{
    private const string LinksApi = "https://net-secondary.web.minecraft-services.net/api/v1.0/download/links";
    private const string WindowsServerType = "serverBedrockWindows";

    private readonly HttpClient _http;

    public MojangBedrockSource(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
        // ParseAdd appends to the client's default headers, so a client passed in carries this
        // User-Agent on all its other requests too.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Acme/1.0");
    }

    public BedrockRelease GetLatest()
    {
        string json = _http.GetStringAsync(LinksApi).GetAwaiter().GetResult();
        using JsonDocument doc = JsonDocument.Parse(json);
        // A missing result or links property throws from GetProperty; the first link whose
        // downloadType matches wins.
        JsonElement links = doc.RootElement.GetProperty("result").GetProperty("links");
        foreach (JsonElement link in links.EnumerateArray())
        {
            if (link.GetProperty("downloadType").GetString() != WindowsServerType) continue;
            string url = link.GetProperty("downloadUrl").GetString()!;
            return new BedrockRelease(VersionFromUrl(url), url);
        }
        throw new InvalidOperationException("Bedrock Windows server download link not found.");
    }

    /// <summary>
    /// File.Create truncates any existing file at the destination before the copy.
    /// </summary>
    public void Download(BedrockRelease release, string destZipPath)
    {
        using Stream src = _http.GetStreamAsync(release.DownloadUrl).GetAwaiter().GetResult();
        using FileStream dst = File.Create(destZipPath);
        src.CopyTo(dst);
    }

    private static string VersionFromUrl(string url)
    {
        Match m = Regex.Match(url, @"bedrock-server-([0-9.]+)\.zip", RegexOptions.IgnoreCase);
        // If the filename holds no version, the whole URL is returned as the version, and
        // comparisons with the stored version still work as string equality.
        return m.Success ? m.Groups[1].Value : url;
    }
}
