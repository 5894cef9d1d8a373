/*
 * Immutable event records that the backend raises and RelayConnection forwards upstream as frames.
 */
namespace Fenrania.Remote;

public sealed record LogEvent(string Id, System.DateTimeOffset TimestampUtc, string Level, string Text);
public sealed record StateEvent(string Id, bool Running);
