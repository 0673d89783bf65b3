using System.Globalization;
using System.Text;

namespace AprsControl.Core.Packet;

/// <summary>
/// YAPP (Yet Another Protocol for Packet) codec — Appendix G of the APRS spec 1.0.1.
/// When YAPPC is negotiated each DATA packet ends with a one-byte arithmetic sum of its payload.
/// </summary>
public static class YappCodec
{
    /// <summary>
    /// Data blocks hold 1..256 bytes; a full 256-byte block is signalled by a length byte of 0x00.
    /// </summary>
    public const int MaxDataBytes = 256;

    public const byte Ack = 0x06;
    public const byte Enq = 0x05;
    public const byte Soh = 0x01;
    public const byte Stx = 0x02;
    public const byte Etx = 0x03;
    public const byte Eot = 0x04;
    public const byte Nak = 0x15;
    public const byte Can = 0x18;

    // ---- frame builders (sender side) ----

    public static byte[] SendInit() => new byte[] { Enq, 0x01 };

    // ACK 1: ready to receive.
    public static byte[] RcvRdy() => new byte[] { Ack, 0x01 };

    // ACK 2: ready to receive file.
    public static byte[] RcvFile() => new byte[] { Ack, 0x02 };

    // ACK 3: positive acknowledge of end of file.
    public static byte[] AckEof() => new byte[] { Ack, 0x03 };

    // ACK 4: positive acknowledge of end of transmission.
    public static byte[] AckEot() => new byte[] { Ack, 0x04 };

    public static byte[] SendEof() => new byte[] { Etx, 0x01 };

    public static byte[] SendEot() => new byte[] { Eot, 0x01 };

    // ACK 5: canceled acknowledge.
    public static byte[] CanAck() => new byte[] { Ack, 0x05 };

    /// <summary>
    /// SOH header: xx = length of (filename + NUL + size + NUL). Filename is cut to at most
    /// 12 chars; file size is ASCII decimal.
    /// </summary>
    public static byte[] SendHeader(string fileName, int fileSize)
    {
        var name = Path.GetFileName(fileName);
        // The name is cut to 12 characters after the directory part is dropped, so
        // "dir/abcdefghijklmnop.txt" becomes "abcdefghijkl".
        if (name.Length > 12) name = name[..12];
        var sizeText = fileSize.ToString(CultureInfo.InvariantCulture);

        // Filename and size are emitted as ASCII, each followed by a NUL terminator.
        var buf = new List<byte>(name.Length + sizeText.Length + 2);
        buf.AddRange(Encoding.ASCII.GetBytes(name));
        buf.Add(0);
        buf.AddRange(Encoding.ASCII.GetBytes(sizeText));
        buf.Add(0);

        var frame = new byte[2 + buf.Count];
        frame[0] = Soh;
        // The one-byte length covers name + NUL + size + NUL; a body over 255 bytes would wrap,
        // but a 12-char name plus an int's digits stays well below that.
        frame[1] = (byte)buf.Count;
        buf.CopyTo(frame, 2);
        return frame;
    }

    /// <summary>
    /// STX data packet: xx = 00 (256 bytes) or 01..255, then 1..256 raw bytes. When
    /// <paramref name="yappC"/> is true, one trailing byte = arithmetic sum of the payload.
    /// </summary>
    public static byte[] SendData(ReadOnlySpan<byte> data, bool yappC = true)
    {
        if (data.Length is < 1 or > MaxDataBytes)
            throw new ArgumentOutOfRangeException(nameof(data), "YAPP data must be 1..256 bytes.");

        // 256 cannot fit in a byte, so it is encoded as 0; every other length is sent as itself.
        var xx = data.Length == MaxDataBytes ? (byte)0x00 : (byte)data.Length;
        var trailer = yappC ? 1 : 0;
        var frame = new byte[2 + data.Length + trailer];
        frame[0] = Stx;
        frame[1] = xx;
        data.CopyTo(frame.AsSpan(2));
        if (yappC)
        {
            byte sum = 0;
            // The sum wraps modulo 256, for example bytes 0xFF and 0x02 sum to 0x01.
            foreach (var b in data) sum = unchecked((byte)(sum + b));
            frame[^1] = sum;
        }
        return frame;
    }

    /// <summary>
    /// Encodes a whole file as an ordered frame sequence: init, header, data blocks (≤256),
    /// EOF, and the final EOT (which receivers typically answer with a final ACK<c>{0x06 0x04}</c>).
    /// </summary>
    public static IReadOnlyList<byte[]> EncodeFile(string fileName, ReadOnlySpan<byte> content, bool yappC = true)
    {
        // Empty content yields init, header, EOF and EOT with no data frames, because the loop
        // body never runs.
        var frames = new List<byte[]> { SendInit(), SendHeader(fileName, content.Length) };
        for (int offset = 0; offset < content.Length; offset += MaxDataBytes)
        {
            // The last block takes whatever remains, so 600 bytes split into 256, 256 and 88.
            var chunk = Math.Min(MaxDataBytes, content.Length - offset);
            frames.Add(SendData(content.Slice(offset, chunk), yappC));
        }
        frames.Add(SendEof());
        frames.Add(SendEot());
        return frames;
    }

    /// <summary>Returns the ≤256-byte blocks making up <paramref name="content"/>, in order.</summary>
    public static IReadOnlyList<byte[]> SplitDataBlocks(ReadOnlySpan<byte> content)
    {
        var blocks = new List<byte[]>();
        for (int offset = 0; offset < content.Length; offset += MaxDataBytes)
        {
            var chunk = Math.Min(MaxDataBytes, content.Length - offset);
            blocks.Add(content.Slice(offset, chunk).ToArray());
        }
        return blocks;
    }

    /// <summary>Concatenates received data blocks back into the file content.</summary>
    public static byte[] JoinDataBlocks(IReadOnlyList<byte[]> blocks)
    {
        int total = 0;
        // Lengths are totalled first so the output is allocated exactly once.
        for (int i = 0; i < blocks.Count; i++) total += blocks[i].Length;
        var output = new byte[total];
        int cursor = 0;
        for (int i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            block.CopyTo(output, cursor);
            cursor += block.Length;
        }
        return output;
    }

    /// <summary>
    /// Decodes one logical YAPP frame starting at <c>frame[0]</c>. <paramref name="yappC"/>
    /// controls whether an STX data packet is followed by a sum byte to verify (the last byte
    /// is consumed as the sum, not part of the data).
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> frame, bool yappC, out YappPacket? packet)
    {
        packet = null;
        // Every frame type needs at least a type byte and a second byte; shorter input is rejected
        // before frame[1] is read.
        if (frame.Length < 2) return false;

        switch (frame[0])
        {
            case Ack:
                packet = frame[1] switch
                {
                    0x01 => new YappPacket(YappKind.RcvRdy, Array.Empty<byte>(), null, null),
                    0x02 => new YappPacket(YappKind.RcvFile, Array.Empty<byte>(), null, null),
                    0x03 => new YappPacket(YappKind.AckEof, Array.Empty<byte>(), null, null),
                    0x04 => new YappPacket(YappKind.AckEot, Array.Empty<byte>(), null, null),
                    0x05 => new YappPacket(YappKind.CanAck, Array.Empty<byte>(), null, null),
                    _ => null,
                };
                // Unknown ACK codes decode as failure rather than as a generic acknowledgement.
                return packet is not null;

            case Enq:
                if (frame[1] == 0x01) { packet = new YappPacket(YappKind.SendInit, Array.Empty<byte>(), null, null); return true; }
                return false;

            case Soh:
            {
                int xx = frame[1];
                // A header whose declared length runs past the buffer is rejected instead of being
                // read partially.
                if (frame.Length < 2 + xx) return false;
                var body = frame.Slice(2, xx);
                int nul = body.IndexOf((byte)0);
                if (nul < 0) return false;
                var name = Encoding.ASCII.GetString(body[..nul]);
                var tail = body[(nul + 1)..];
                int nul2 = tail.IndexOf((byte)0);
                // A missing second NUL is tolerated; the size then runs to the end of the declared
                // body.
                var sizeSpan = nul2 < 0 ? tail : tail[..nul2];
                // An unparseable size leaves FileSize at 0 and the header is still accepted.
                int.TryParse(Encoding.ASCII.GetString(sizeSpan), out var size);
                packet = new YappPacket(YappKind.SendHdr, body.ToArray(), FileName: name, FileSize: size);
                return true;
            }

            case Stx:
            {
                int xx = frame[1];
                // A length byte of 0 means 256, the inverse of the encoding in SendData.
                int len = xx == 0 ? MaxDataBytes : xx;
                int needed = 2 + len + (yappC ? 1 : 0);
                if (frame.Length < needed) return false;
                var data = frame.Slice(2, len).ToArray();
                if (yappC)
                {
                    byte sum = 0;
                    foreach (var b in data) sum = unchecked((byte)(sum + b));
                    // A checksum mismatch rejects the whole frame, so a corrupt block is never
                    // returned as data.
                    if (sum != frame[2 + len]) return false;
                }
                packet = new YappPacket(YappKind.SendData, data, null, null);
                return true;
            }

            case Etx:
                if (frame[1] == 0x01) { packet = new YappPacket(YappKind.SendEof, Array.Empty<byte>(), null, null); return true; }
                return false;

            case Eot:
                if (frame[1] == 0x01) { packet = new YappPacket(YappKind.SendEot, Array.Empty<byte>(), null, null); return true; }
                return false;

            case Can:
                // CAN is accepted whatever the second byte holds.
                packet = new YappPacket(YappKind.Cancel, Array.Empty<byte>(), null, null);
                return true;

            default:
                return false;
        }
    }
}
