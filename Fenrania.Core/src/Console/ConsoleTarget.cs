namespace Fenrania.Core.Console;

/// <summary>What a server's console can do right now; the names travel as text to the remote protocol's
/// ConsoleCapability, so they must keep matching it.</summary>
public enum ConsoleCapabilityKind
{
    None,
    Stdin,
    Remote,
    SetupEnableInConfig,
    SetupTokenFromGame,
}

/// <summary>The wire a console command travels over.</summary>
public enum ConsoleTransportKind
{
    None,
    Stdin,
    SourceRcon,
    BattlEye,
    SatisfactoryApi,
    PalworldApi,
}

/// <summary>Where a server's console is wired to; <see cref="None"/> when it has no console.</summary>
public sealed record ConsoleTarget(
    ConsoleCapabilityKind Capability, ConsoleTransportKind Transport, string Host, int Port, string Password)
{
    public static ConsoleTarget None { get; } =
        new(ConsoleCapabilityKind.None, ConsoleTransportKind.None, "", 0, "");
}

/// <summary>The outcome of one console command: the server's reply text, or why it failed.</summary>
public sealed record ConsoleResult(bool Ok, string Text, string Error)
{
    public static ConsoleResult Pass(string text) => new(true, text ?? "", "");
    public static ConsoleResult Fail(string error) => new(false, "", error);
}

/// <summary>One way of handing a command line to a running server.</summary>
public interface IConsoleTransport
{
    Task<ConsoleResult> SendAsync(string command, CancellationToken ct = default);
}

/// <summary>The TCP connection a <see cref="SourceRconClient"/> talks through (a seam for tests).</summary>
public interface ITcpConduit : IDisposable
{
    Task<bool> ConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct = default);
    Task WriteAsync(byte[] data, CancellationToken ct = default);
    /// <summary>Bytes read into <paramref name="buffer"/>; 0 on timeout or close.</summary>
    Task<int> ReadAsync(byte[] buffer, TimeSpan timeout, CancellationToken ct = default);
}

/// <summary>The UDP socket a <see cref="BattlEyeRconClient"/> talks through (a seam for tests).</summary>
public interface IUdpConduit : IDisposable
{
    void Connect(string host, int port);
    Task SendAsync(byte[] datagram, CancellationToken ct = default);
    /// <summary>One whole datagram, or null on timeout.</summary>
    Task<byte[]?> ReceiveAsync(TimeSpan timeout, CancellationToken ct = default);
}

/// <summary>The CRC-32 that frames BattlEye datagrams (the common IEEE polynomial).</summary>
public static class Crc32
{
    public static uint Compute(byte[] data, int offset, int count) =>
        System.IO.Hashing.Crc32.HashToUInt32(data.AsSpan(offset, count));
}
