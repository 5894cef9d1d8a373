using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Fenrania.Core.Query;

namespace Fenrania.Core.News;

/// <summary>General gaming headlines for the home page, from a gaming site's RSS 2.0 feed.</summary>
public sealed class GamingRss(IHttpGet http)
{
    private const string FeedUrl = "https://www.pcgamer.com/rss/";

    /// <summary>The feed's newest <paramref name="count"/> items; empty when the feed can't be had or read.</summary>
    public async Task<IReadOnlyList<NewsItem>> GetAsync(int count, TimeSpan timeout)
    {
        var xml = await http.GetAsync(FeedUrl, null, timeout);
        if (xml is null) return [];
        try
        {
            var channel = XDocument.Parse(xml).Root?.Element("channel");
            if (channel is null) return [];
            string site = (string?)channel.Element("title") ?? "";
            return channel.Elements("item").Select(i => new NewsItem(
                    ((string?)i.Element("title") ?? "").Trim(), ((string?)i.Element("link") ?? "").Trim(),
                    DateTimeOffset.TryParse((string?)i.Element("pubDate"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                        ? at.UtcDateTime : DateTime.MinValue,
                    site, site))
                .OrderByDescending(n => n.PublishedUtc).Take(count).ToList();
        }
        catch (XmlException) { return []; }
    }
}
