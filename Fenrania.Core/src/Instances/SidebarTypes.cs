using Fenrania.Core.Models;

namespace Fenrania.Core.Instances;

/// <summary>One row of the grouped library (see <see cref="ServerGrouping.Build"/>).</summary>
public abstract record SidebarItem;

/// <summary>Two or more instances of one game under one header.</summary>
public record GroupHeader(int AppId, string GroupId, string GameName, IReadOnlyList<ServerEntry> Children) : SidebarItem;

/// <summary>A server shown on its own.</summary>
public record Standalone(ServerEntry Entry) : SidebarItem;

/// <summary>One row the sidebar binds (see <see cref="SidebarProjection.Project"/>).</summary>
public abstract record SidebarSlot;

/// <summary>A collapsible group header row.</summary>
public record HeaderSlot(string GroupId, int AppId, string GameName, int Count, bool Collapsed) : SidebarSlot;

/// <summary>A server row, indented when it is a group's child.</summary>
public record ServerSlot(string Id, bool IsGroupChild) : SidebarSlot;
