using System.Buffers.Binary;
using System.Text;

namespace Fenrania.Core.Console;

/// <summary>
/// One Source RCON packet: <c>size(int32 LE) | id(int32) | type(int32) | body | 0x00 | 0x00</c>, where size counts
/// everything after itself.
/// </summary>
public static class SourceRconPacket
{
    // Id, type and the two terminating NULs: the size of a packet with an empty body.
    private const int MinSize = 10;

    public static byte[] Encode(int id, int type, string body)
    {
        var text = Encoding.UTF8.GetBytes(body ?? "");
        var packet = new byte[4 + MinSize + text.Length];
        BinaryPrimitives.WriteInt32LittleEndian(packet, MinSize + text.Length);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), id);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), type);
        text.CopyTo(packet, 12);
        return packet;
    }

    /// <summary>Decodes the packet at the start of the first <paramref name="length"/> bytes; false while they
    /// hold less than one whole packet, or when its size field is impossible.</summary>
    public static bool TryDecode(byte[] buffer, int length, out int id, out int kind, out string body)
    {
        id = 0; kind = 0; body = "";
        if (length < 4) return false;
        var size = BinaryPrimitives.ReadInt32LittleEndian(buffer);
        if (size < MinSize || length < 4 + size) return false;
        id = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(4));
        kind = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(8));
        body = Encoding.UTF8.GetString(buffer, 12, size - MinSize);
        return true;
    }
}
