using System.IO;
using Google.Protobuf;
using Fenrania.Protocol;

namespace Fenrania.Remote;

/// <summary>
/// Length-delimited (VarInt length prefix) framing of protobuf <see cref="Frame" /> messages
/// over a byte <see cref="Stream" />.
/// </summary>
public static class Framing
{
    /// <summary>Writes one length-delimited frame to <paramref name="stream" />.</summary>
    public static void WriteFrame(Stream stream, Frame frame) => frame.WriteDelimitedTo(stream);

    /// <summary>
    /// Reads one length-delimited frame from <paramref name="stream" />. Throws if the stream is
    /// at end-of-stream or contains a partial/malformed frame.
    /// </summary>
    public static Frame ReadFrame(Stream stream) => Frame.Parser.ParseDelimitedFrom(stream);

    /// <summary>
    /// Non-throwing variant: returns false when the stream is cleanly exhausted
    /// (seekable stream at its end); otherwise reads and parses the next frame.
    /// </summary>
    public static bool TryReadFrame(Stream stream, out Frame? frame)
    {
        // End-of-stream can only be detected here for seekable streams; on others this reads and
        // throws at the end.
        if (stream.CanSeek && stream.Position >= stream.Length)
        {
            frame = null;
            return false;
        }
        frame = ReadFrame(stream);
        return true;
    }
}
