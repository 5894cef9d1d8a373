namespace Fenrania.Core.News;

/// <summary>One news post for the home page. <paramref name="Source"/> names the game or site it came from;
/// <paramref name="FeedLabel"/> is the feed within it (Steam's "Community Announcements", or the RSS channel).</summary>
public sealed record NewsItem(string Title, string Url, DateTime PublishedUtc, string Source, string FeedLabel);
