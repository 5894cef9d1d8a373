/*
 * Combines two sources of mod listings. Primary entries keep their order and come first, and a
 * secondary entry is appended only if its name, ignoring case, has not been seen yet.
 */
namespace Fenrania.Core.Mods;

public static class ModMerge
{
    public static IReadOnlyList<ModListing> MergeItems(IReadOnlyList<ModListing> primary, IReadOnlyList<ModListing> secondary)
    {
        var merged = new List<ModListing>(primary);
        var seen = new HashSet<string>(primary.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var m in secondary)
            if (seen.Add(m.Name)) merged.Add(m);
        return merged;
    }

    /// <summary>
    /// Totals are added together, and page and page size come from primary.
    /// </summary>
    public static ModPage MergePages(ModPage primary, ModPage secondary) =>
        new(MergeItems(primary.Items, secondary.Items),
            primary.Total + secondary.Total,
            primary.Page,
            primary.PageSize,
            primary.HasMore || secondary.HasMore);
}
