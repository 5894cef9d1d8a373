namespace Fenrania.Core.Config;

public class SearchableSetting
{
    public string Key { get; init; }
    public string Label { get; init; }
    public string Value { get; set; }
    public string DefaultValue { get; init; } // null = no known default
}

/// <summary>
/// Case-insensitive substring matching over key and label. Both filter modes
/// are available together: "changed from default" is additive with the
/// search query, not a replacement for it.
/// </summary>
public static class SettingsSearch
{
    public static bool Matches(SearchableSetting setting, string query)
    {
        // A blank query matches everything, so the changed-only filter can be used alone.
        if (string.IsNullOrWhiteSpace(query)) return true;
        return setting.Key.Contains(query, StringComparison.OrdinalIgnoreCase)
            || setting.Label.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Settings with no known default never count as changed. Comparison ignores case, so "True"
    /// and "true" are equal.
    /// </summary>
    public static bool IsChangedFromDefault(SearchableSetting setting) =>
        setting.DefaultValue != null
        && !string.Equals(setting.Value, setting.DefaultValue, StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<SearchableSetting> Filter(
        IReadOnlyList<SearchableSetting> settings, string query, bool changedOnly) =>
        settings.Where(s => Matches(s, query) && (!changedOnly || IsChangedFromDefault(s))).ToList();
}
