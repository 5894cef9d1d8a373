using System.Collections.Generic;
using System.Linq;
using Fenrania.Protocol;

namespace Fenrania.Remote;

/// <summary>
/// Client side of the remote-protocol handshake: build the initial <see cref="Hello" />
/// frame a client sends, and inspect the server's <see cref="Welcome" /> reply.
/// </summary>
public static class Handshake
{
    /// <summary>
    /// The protocol version this build of the client/server speaks.
    /// </summary>
    public const string ProtocolVersion = "1.0.0";

    /// <summary>
    /// Builds the <see cref="Hello" /> frame a client sends to open a connection.
    /// Defaults to the <see cref="ClientType.DesktopAgent" /> client type with seq 1. Pass
    /// <paramref name="capabilities" /> to advertise optional features (e.g. "console").
    /// </summary>
    public static Frame BuildHello(
        string deviceId,
        string machineName,
        IEnumerable<string>? capabilities = null)
    {
        // Always advertises the protocol version constant and the desktop-agent client type.
        var hello = new Hello
        {
            ProtocolVersion = ProtocolVersion,
            ClientType = ClientType.DesktopAgent,
            DeviceId = deviceId,
            MachineName = machineName,
        };
        // Without capabilities, the Hello advertises none.
        if (capabilities is not null) hello.Capabilities.Add(capabilities);
        // Seq 1 is fixed, so the caller's later requests must number from 2 up to stay distinct.
        return new Frame { Seq = 1, Hello = hello };
    }

    /// <summary>
    /// True when the received frame carries the server's <see cref="Welcome" /> payload —
    /// i.e. the server accepted the connection and is ready to talk the protocol.
    /// </summary>
    public static bool IsWelcome(Frame frame) => frame.PayloadCase == Frame.PayloadOneofCase.Welcome;

    /// <summary>
    /// Returns the capability set the server advertised in its <see cref="Welcome" />.
    /// </summary>
    public static IReadOnlyList<string> NegotiatedCapabilities(Frame welcomeFrame)
        => welcomeFrame.Welcome.Capabilities.ToList();
}
