using Fenrania.Protocol;
using Fenrania.Remote;
using Xunit;

namespace Fenrania.Tests;

/// <summary>The relay's wire format: frames built from the embedded descriptor survive Framing.</summary>
public class ProtocolTests
{
    [Fact]
    public void Frames_round_trip_through_framing_until_the_stream_ends()
    {
        using var stream = new MemoryStream();
        Framing.WriteFrame(stream, new Frame { Seq = 7, StartServer = new StartServer { Id = "srv-1" } });
        Framing.WriteFrame(stream, new Frame { Seq = 8, InReplyTo = 7, Ack = new Ack { Ok = true } });
        stream.Position = 0;

        Assert.True(Framing.TryReadFrame(stream, out var first));
        Assert.Equal(Frame.PayloadOneofCase.StartServer, first!.PayloadCase);
        Assert.Equal("srv-1", first.StartServer.Id);
        Assert.True(Framing.TryReadFrame(stream, out var second));
        Assert.True(second!.Ack.Ok);
        Assert.Equal(7UL, second.InReplyTo);
        Assert.False(Framing.TryReadFrame(stream, out _));
    }
}
