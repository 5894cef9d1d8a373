using Fenrania.Core.Models;

namespace Fenrania.Core.Instances;

/// <summary>
/// Pure builder behind the sidebar: projects <see cref="EntryFile.Entries"/>
/// (via <see cref="ServerGrouping.Build"/>) into a flat list of
/// <see cref="SidebarSlot"/>s the shell binds — collapsible group header
/// rows with their indented children under them, standalone rows flat.
/// </summary>
public static class SidebarProjection
{
    /// <summary>Project <paramref name="entries"/> into sidebar slots:
    /// filter via <paramref name="matches"/> first (search), then group
    /// (<see cref="ServerGrouping.Build"/>), then emit each group header
    /// (<see cref="HeaderSlot"/>) followed — unless
    /// <paramref name="collapsedGroups"/> contains its group id — by its
    /// children (each <see cref="ServerSlot"/> marked
    /// <c>IsGroupChild = true</c>); standalone entries become plain
    /// <c>IsGroupChild = false</c> server rows.</summary>
    public static IReadOnlyList<SidebarSlot> Project(
        IReadOnlyList<ServerEntry> entries,
        Func<ServerEntry, bool> matches,
        ISet<string> collapsedGroups)
    {
        // Filtering happens before grouping. A group whose search leaves one match therefore shows
        // that match as a standalone row rather than under a header.
        var visible = entries.Where(matches).ToList();
        var items = ServerGrouping.Build(visible);
        var slots = new List<SidebarSlot>();
        foreach (var item in items)
        {
            switch (item)
            {
                case GroupHeader h:
                    var collapsed = collapsedGroups.Contains(h.GroupId);
                    // The count is the number of visible children after filtering, which can be
                    // smaller than the group's full size.
                    slots.Add(new HeaderSlot(h.GroupId, h.AppId, h.GameName, h.Children.Count, collapsed));
                    // A collapsed group still emits its header. Only the child rows are left out.
                    if (!collapsed)
                        foreach (var child in h.Children)
                            slots.Add(new ServerSlot(child.Id, IsGroupChild: true));
                    break;
                case Standalone s:
                    slots.Add(new ServerSlot(s.Entry.Id, IsGroupChild: false));
                    break;
            }
        }
        return slots;
    }
}
