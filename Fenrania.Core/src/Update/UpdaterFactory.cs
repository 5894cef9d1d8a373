/*
 * Maps each server kind to its registered updater. Construction throws if two updaters share a
 * kind, and For throws for a kind with no updater.
 */
namespace Fenrania.Core.Update;

using Fenrania.Core.Models;

public class UpdaterFactory
{
    private readonly Dictionary<ServerKind, IServerUpdater> _byKind;

    public UpdaterFactory(IEnumerable<IServerUpdater> updaters) =>
        _byKind = updaters.ToDictionary(u => u.Kind);

    public IServerUpdater For(ServerEntry entry) =>
        _byKind.TryGetValue(entry.Kind, out var u) ? u : throw new InvalidOperationException($"No updater registered for kind '{entry.Kind}'.");
}
