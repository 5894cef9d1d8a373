namespace Fenrania.App;

/// <summary>One row of the downloads panel; <paramref name="ServerId"/> is null for a row with no server job to cancel.</summary>
public sealed record DownloadRowView(string? ServerId, string Title);
