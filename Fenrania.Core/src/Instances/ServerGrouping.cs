using Fenrania.Core.Models;

namespace Fenrania.Core.Instances;

/// <summary>
/// Turns the flat <see cref="EntryFile.Entries"/> into the sidebar's
/// projection: two or more entries sharing a <see cref="ServerEntry.GroupId"/>
/// collapse into one expandable header row, while everything else stands
/// alone.
/// </summary>
public static class ServerGrouping
{
    /// <summary>
    /// Ungrouped entries get a per-id key, so each one forms its own bucket and never merges with
    /// another entry.
    /// </summary>
    private static string KeyOf(ServerEntry e) => e.GroupId ?? "solo:" + e.Id;

    /// <summary>The sidebar's effective row order: every entry listed once,
    /// grouped entries contiguous under their header.</summary>
    public static IReadOnlyList<SidebarItem> Build(IReadOnlyList<ServerEntry> entries)
    {
        var items = new List<SidebarItem>();
        foreach (var bucket in entries.GroupBy(KeyOf))
        {
            var ordered = bucket.OrderBy(e => e.SortOrder).ThenBy(e => e.Id).ToList();
            // A group id held by only one entry falls through to the else branch and shows as a
            // plain standalone row.
            if (ordered.Count >= 2 && ordered[0].GroupId is not null)
            {
                // The header takes its app id and name from the first child after sorting by
                // SortOrder, then Id.
                items.Add(new GroupHeader(
                    ordered[0].AppId, ordered[0].GroupId!, ordered[0].Name, ordered));
            }
            else
            {
                foreach (var e in ordered) items.Add(new Standalone(e));
            }
        }
        // Headers sort by game name and standalones by entry name, case-insensitively, with group
        // id or entry id breaking ties so the order stays stable.
        return items.OrderBy(i => i is GroupHeader g ? g.GameName : ((Standalone)i).Entry.Name, StringComparer.OrdinalIgnoreCase)
                   .ThenBy(i => i is GroupHeader g ? g.GroupId : ((Standalone)i).Entry.Id,
                           StringComparer.OrdinalIgnoreCase)
                   .ToList();
    }

    /// <summary>The whole-list reorder <see cref="Build"/> implies, as ids
    /// in display order.</summary>
    public static IReadOnlyList<string> OrderedIds(IReadOnlyList<ServerEntry> entries) =>
        Flatten(Build(entries)).Select(e => e.Id).ToList();

    private static List<ServerEntry> Flatten(IReadOnlyList<SidebarItem> items)
    {
        var flat = new List<ServerEntry>();
        foreach (var item in items)
        {
            switch (item)
            {
                case GroupHeader h: flat.AddRange(h.Children); break;
                default: flat.Add(((Standalone)item).Entry); break;
            }
        }
        return flat;
    }

    /// <summary>
    /// Returns only entries whose SortOrder differs from their flat index. For example, stored
    /// orders 0, 5, 2 give {second: 1}.
    /// </summary>
    private static IReadOnlyDictionary<string, int> Renumber(List<ServerEntry> flat)
    {
        var delta = new Dictionary<string, int>();
        for (var i = 0; i < flat.Count; i++)
            if (flat[i].SortOrder != i) delta[flat[i].Id] = i;
        return delta;
    }

    /// <summary>Move one child to <paramref name="newIndexInGroup"/> within
    /// its group, clamped; the precise drag-source primitive. Empty =
    /// ungrouped/missing/no-move.</summary>
    public static IReadOnlyDictionary<string, int> ReorderWithinGroup(
        IReadOnlyList<ServerEntry> entries, string id, int newIndexInGroup)
    {
        var target = entries.FirstOrDefault(e => e.Id == id);
        // An empty result means the id is missing, the entry is ungrouped, or nothing moved.
        if (target?.GroupId is null) return new Dictionary<string, int>();
        var items = Build(entries);
        var header = items.OfType<GroupHeader>().FirstOrDefault(h => h.GroupId == target.GroupId);
        // A group with only one member builds no header, so no move is possible within it.
        if (header is null) return new Dictionary<string, int>();
        var kids = header.Children.ToList();
        var at = kids.FindIndex(k => k.Id == id);
        if (at < 0) return new Dictionary<string, int>();
        // Out-of-range targets clamp to the ends. For example, -3 becomes 0 and 99 becomes the
        // last index.
        newIndexInGroup = Math.Clamp(newIndexInGroup, 0, kids.Count - 1);
        if (newIndexInGroup == at) return new Dictionary<string, int>();
        var moved = kids[at];
        kids.RemoveAt(at);
        kids.Insert(newIndexInGroup, moved);
        // The whole list is renumbered, not just this group, so rows outside the group may also
        // get new sort orders when their stored values had gaps.
        return Renumber(Flatten(items.Select(i => i is GroupHeader h && h.GroupId == target.GroupId
            ? h with { Children = kids } : i).ToList()));
    }

    /// <summary>Move one child up/down within its group, clamped.</summary>
    public static IReadOnlyDictionary<string, int> MoveChild(
        IReadOnlyList<ServerEntry> entries, string id, bool up)
    {
        var target = entries.FirstOrDefault(e => e.Id == id);
        if (target?.GroupId is null) return new Dictionary<string, int>();
        var header = Build(entries).OfType<GroupHeader>()
            .FirstOrDefault(h => h.GroupId == target.GroupId);
        // The result is -1 when the entry has no header. The neighbouring index is then clamped by
        // ReorderWithinGroup, so moving past either end does nothing.
        var at = header?.Children.ToList().FindIndex(k => k.Id == id) ?? -1;
        return at < 0 ? new Dictionary<string, int>()
            : ReorderWithinGroup(entries, id, at + (up ? -1 : 1));
    }
}
