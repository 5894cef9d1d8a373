/*
 * Translates protocol frames into backend calls, and backend events into frames. Handle switches
 * on the incoming payload, runs the matching backend call through TryRun or TryRunValue, and
 * yields a reply whose InReplyTo is the request's Seq. A thrown exception becomes a failed reply
 * carrying its message instead of escaping. The ToFrame overloads turn status, state,
 * player-count, log and metrics events into unsolicited frames. The small converters map the
 * backend's level and capability strings onto protocol enums.
 */
using System;
using System.Collections.Generic;
using Fenrania.Protocol;

namespace Fenrania.Remote;

public static class FrameDispatcher
{
    /// <summary>
    /// Lazy iterator: the backend is not called until the caller enumerates the result. Payload
    /// cases not listed here, such as Hello, yield no frame at all.
    /// </summary>
    public static IEnumerable<Frame> Handle(Frame incoming, ISupervisorBackend backend)
    {
        switch (incoming.PayloadCase)
        {
            case Frame.PayloadOneofCase.ListServers:
            {
                // The lambda assigns list, so list is non-null whenever TryRun reports no failure.
                ServerList? list = null;
                var failure = TryRun(() => list = HandleListServers(backend));
                yield return failure is null ? Reply(incoming, list!) : Reply(incoming, failure);
                break;
            }
            case Frame.PayloadOneofCase.StartServer:
                {
                    var failure = TryRun(() => backend.Start(incoming.StartServer.Id));
                    // Commands that return no result reply with an empty-message success Ack or
                    // with the failure Ack.
                    yield return Reply(incoming, failure ?? Ok());
                    break;
                }
            case Frame.PayloadOneofCase.StopServer:
                {
                    var failure = TryRun(() => backend.Stop(incoming.StopServer.Id));
                    yield return Reply(incoming, failure ?? Ok());
                    break;
                }
            case Frame.PayloadOneofCase.SetManaged:
                {
                    var failure = TryRun(() => backend.SetManaged(incoming.SetManaged.Id, incoming.SetManaged.Managed));
                    yield return Reply(incoming, failure ?? Ok());
                    break;
                }
            case Frame.PayloadOneofCase.GetConfigSchema:
            {
                var id = incoming.GetConfigSchema.Id;
                string? schemaJson = null;
                var failure = TryRun(() => schemaJson = backend.GetConfigSchema(id));
                // On failure this replies with an Ack rather than a ConfigSchema, so clients must
                // handle either payload.
                yield return failure is null
                    ? Reply(incoming, new ConfigSchema { Id = id, SchemaJson = schemaJson! })
                    : Reply(incoming, failure);
                break;
            }
            case Frame.PayloadOneofCase.GetConfig:
            {
                var id = incoming.GetConfig.Id;
                string? valuesJson = null;
                var failure = TryRun(() => valuesJson = backend.GetConfig(id));
                yield return failure is null
                    ? Reply(incoming, new Config { Id = id, ValuesJson = valuesJson! })
                    : Reply(incoming, failure);
                break;
            }
            case Frame.PayloadOneofCase.SetConfig:
                {
                    var failure = TryRun(() => backend.SetConfig(incoming.SetConfig.Id, incoming.SetConfig.ValuesJson));
                    yield return Reply(incoming, failure ?? Ok());
                    break;
                }
            case Frame.PayloadOneofCase.SendConsoleCommand:
                {
                    var id = incoming.SendConsoleCommand.Id;
                    var (value, failure) = TryRunValue(() =>
                        backend.SendConsoleCommand(id, incoming.SendConsoleCommand.Text));
                    // A failure here is folded into a ConsoleResult with Ok false and the
                    // exception message, so the reply type stays the same as on success.
                    var result = failure is null
                        ? new ConsoleResult { Id = id, Text = value!.Text, Ok = value.Ok, Error = value.Error }
                        : new ConsoleResult { Id = id, Text = "", Ok = false, Error = failure.Message };
                    yield return Reply(incoming, result);
                    break;
                }
            case Frame.PayloadOneofCase.EnableRcon:
                {
                    var (result, failure) = TryRunValue(() => backend.EnableRcon(incoming.EnableRcon.Id));
                    // On failure the result is default and unused; only the failure Ack is sent.
                    yield return Reply(incoming, failure ?? new Ack { Ok = result.Ok, Message = result.Message });
                    break;
                }
            case Frame.PayloadOneofCase.SetConsoleToken:
                {
                    var failure = TryRun(() => backend.SetConsoleToken(incoming.SetConsoleToken.Id, incoming.SetConsoleToken.Token));
                    // Success carries a fixed confirmation message.
                    yield return Reply(incoming, failure ?? Ok("Console token saved."));
                    break;
                }
            // These are only acknowledged; no backend call or subscription state is touched here.
            case Frame.PayloadOneofCase.SubscribeLogs:
            case Frame.PayloadOneofCase.Unsubscribe:
                yield return Reply(incoming, Ok());
                break;
        }
        yield break;
    }

    // Execute an action; return a failure Ack when it throws, or null on success.
    private static Ack? TryRun(Action action)
    {
        try { action(); return null; }
        catch (Exception ex) { return Fail(ex); }
    }

    /// <summary>
    /// Returns the value with a null failure, or default(T) with a failure Ack when func throws.
    /// </summary>
    private static (T?, Ack?) TryRunValue<T>(Func<T> func)
    {
        try { return (func(), null); }
        catch (Exception ex) { return (default, Fail(ex)); }
    }

    private static Ack Ok(string message = "") => new Ack { Ok = true, Message = message };
    /// <summary>
    /// Only the exception's message is sent, not its type or stack trace.
    /// </summary>
    private static Ack Fail(Exception ex) => new Ack { Ok = false, Message = ex.Message };

    public static Frame ToFrame(StatusEvent e) => new Frame
    {
        SupervisorStatus = new SupervisorStatus
        {
            Id = e.Id,
            Managed = e.Managed,
            Faulted = e.Faulted,
            CrashCount = e.CrashCount,
            SecondsUntilRestart = e.SecondsUntilRestart
        }
    };

    /// <summary>
    /// A null Current or Max becomes 0, so an unknown count and a real zero look the same on the
    /// wire.
    /// </summary>
    public static Frame ToFrame(PlayerCountEvent e) => new Frame
    {
        PlayerCount = new PlayerCount
        {
            Id = e.Id,
            Current = e.Current ?? 0,
            Max = e.Max ?? 0,
            Source = e.Source
        }
    };

    /// <summary>
    /// The timestamp is sent as Unix milliseconds.
    /// </summary>
    public static Frame ToFrame(LogEvent e) => new Frame
    {
        LogLine = new LogLine
        {
            Id = e.Id,
            TsUnixMs = e.TimestampUtc.ToUnixTimeMilliseconds(),
            Level = ToLogLevel(e.Level),
            Text = e.Text
        }
    };

    /// <summary>
    /// Case-insensitive: "warn" maps to Warn, and any unrecognised level becomes Unspecified.
    /// </summary>
    private static LogLevel ToLogLevel(string level) => level.ToUpperInvariant() switch
    {
        "DEBUG" => LogLevel.Debug,
        "INFO" => LogLevel.Info,
        "WARN" => LogLevel.Warn,
        "ERROR" => LogLevel.Error,
        _ => LogLevel.Unspecified,
    };

    public static Frame ToFrame(StateEvent e) => new Frame
    {
        ServerStateChanged = new ServerStateChanged { Id = e.Id, Running = e.Running }
    };

    public static Frame ToFrame(ServerMetricsEvent e) => new Frame
    {
        ServerMetrics = new ServerMetrics { Id = e.Id, CpuPercent = e.CpuPercent, RamBytes = e.RamBytes }
    };

    /// <summary>
    /// Copies each ServerInfo field into a ServerSummary; Port is cast to uint, and the capability
    /// string is converted to the protocol enum.
    /// </summary>
    private static ServerList HandleListServers(ISupervisorBackend backend)
    {
        var list = new ServerList();
        foreach (var s in backend.ListServers())
            list.Servers.Add(new ServerSummary
            {
                Id = s.Id,
                Game = s.Game,
                Name = s.Name,
                Installed = s.Installed,
                Running = s.Running,
                LanAddress = s.LanAddress,
                PublicAddress = s.PublicAddress,
                DnsAddress = s.DnsAddress,
                Port = (uint)s.Port,
                InstalledBuildId = s.InstalledBuildId,
                LatestBuildId = s.LatestBuildId,
                UpdateAvailable = s.UpdateAvailable,
                StartedAtUnixMs = s.StartedAtUnixMs,
                IconAppId = s.IconAppId,
                IconUrl = s.IconUrl,
                HeroUrl = s.HeroUrl,
                ConsoleCapability = ToConsoleCapability(s.ConsoleCapability)
            });
        return list;
    }

    /// <summary>
    /// Matches the capability names exactly and case-sensitively; an empty string maps to
    /// Unspecified.
    /// </summary>
    private static ConsoleCapability ToConsoleCapability(string capability) => capability switch
    {
        "None" => ConsoleCapability.None,
        "Stdin" => ConsoleCapability.Stdin,
        "Remote" => ConsoleCapability.Remote,
        "SetupEnableInConfig" => ConsoleCapability.SetupEnableInConfig,
        "SetupTokenFromGame" => ConsoleCapability.SetupTokenFromGame,
        _ => ConsoleCapability.Unspecified,
    };

    /// <summary>
    /// Each Reply overload sets InReplyTo to the request's Seq so the client can pair reply and
    /// request; the reply's own Seq is not set here.
    /// </summary>
    private static Frame Reply(Frame incoming, ServerList payload)
        => new Frame { InReplyTo = incoming.Seq, ServerList = payload };
    private static Frame Reply(Frame incoming, Ack payload)
        => new Frame { InReplyTo = incoming.Seq, Ack = payload };
    private static Frame Reply(Frame incoming, ConfigSchema payload)
        => new Frame { InReplyTo = incoming.Seq, ConfigSchema = payload };
    private static Frame Reply(Frame incoming, Config payload)
        => new Frame { InReplyTo = incoming.Seq, Config = payload };
    private static Frame Reply(Frame incoming, ConsoleResult payload)
        => new Frame { InReplyTo = incoming.Seq, ConsoleResult = payload };
}
