namespace Fenrania.Core.App;

/// <summary>One row of the home page's lifecycle timeline; ServerName is null for a host event.</summary>
public sealed record LifecycleRow(DateTime TimestampUtc, string? ServerName, ServerEventKind Kind, string Message);

/// <summary>Merges the host timeline with every server's up/down events into one newest-first timeline.</summary>
public static class GlobalLifecycle
{
    private static readonly HashSet<ServerEventKind> LifecycleKinds =
    [
        ServerEventKind.Started, ServerEventKind.Stopped, ServerEventKind.Crashed, ServerEventKind.Faulted,
        ServerEventKind.Reattached, ServerEventKind.Offline, ServerEventKind.Online,
    ];

    /// <summary>Host events are all kept; server events only when they mark the server going up or down.</summary>
    public static IReadOnlyList<LifecycleRow> MergeLifecycle(IReadOnlyList<ServerEvent> hostEvents,
        IReadOnlyList<(string Name, IReadOnlyList<ServerEvent> Events)> servers) =>
        hostEvents.Select(e => new LifecycleRow(e.TimestampUtc, null, e.Kind, e.Message))
            .Concat(servers.SelectMany(s => s.Events.Where(e => LifecycleKinds.Contains(e.Kind))
                .Select(e => new LifecycleRow(e.TimestampUtc, s.Name, e.Kind, e.Message))))
            .OrderByDescending(r => r.TimestampUtc)
            .ToList();
}
