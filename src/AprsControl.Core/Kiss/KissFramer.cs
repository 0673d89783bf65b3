using AprsControl.Core.Ax25;

namespace AprsControl.Core.Kiss;

/// <summary>
/// KISS TNC byte-stuffing (SLIP-style escaping of FEND/FESC inside a frame).
/// Frame layout: FEND | port+cmd byte | escaped AX.25 payload | FEND.
/// </summary>
public static class KissFramer
{
    public const byte Fend = 0xC0;
    public const byte Fesc = 0xDB;
    public const byte Tfend = 0xDC;
    public const byte Tfesc = 0xDD;

    public const byte CmdData = 0x00; // first byte after FEND: port (high nibble) | command (low nibble)
    public const byte CmdTxDelay = 0x01;
    public const byte CmdPersistence = 0x02;
    public const byte CmdSlotTime = 0x03;
    public const byte CmdTxTail = 0x04;
    public const byte CmdFullDuplex = 0x05;
    public const byte CmdReturn = 0xFF; // exit KISS mode

    /// <summary>Wrap a raw AX.25 frame in KISS (port 0 by default) and byte-stuff it.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> ax25Frame, byte port = 0, byte command = CmdData)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(Fend);
        // Only the low nibble of each argument survives: port 16 becomes 0, and CmdReturn (0xFF)
        // becomes 0x0F, which is why EncodeExitKiss builds its bytes directly.
        ms.WriteByte((byte)(((port & 0x0F) << 4) | (command & 0x0F)));
        foreach (byte b in ax25Frame)
        {
            // FEND and FESC inside the payload are replaced by two-byte escapes, so the only bare
            // FENDs on the wire are the two delimiters.
            if (b == Fend)
            {
                ms.WriteByte(Fesc);
                ms.WriteByte(Tfend);
            }
            else if (b == Fesc)
            {
                ms.WriteByte(Fesc);
                ms.WriteByte(Tfesc);
            }
            else
            {
                ms.WriteByte(b);
            }
        }
        ms.WriteByte(Fend);
        return ms.ToArray();
    }

    /// <summary>A KISS-off command (FEND FF FEND) that returns the TNC to command/Kantronics mode on TNCs implementing it.</summary>
    public static byte[] EncodeExitKiss() => new byte[] { Fend, CmdReturn, Fend };

    /// <summary>Build a raw KISS parameter command (e.g. Full-Duplex on|off).</summary>
    public static byte[] EncodeParam(byte command, byte value, byte port = 0)
        => Encode(new byte[] { value }, port, command);

    /// <summary>
    /// Enable/disable full-duplex KISS on the TNC (Dire Wolf/typical modems). Off is the safe default
    /// for most single-radio rigs; the user can flip it for genuine full-duplex HF setups.
    /// </summary>
    public static byte[] EncodeFullDuplex(bool on, byte port = 0) => EncodeParam(CmdFullDuplex, (byte)(on ? 1 : 0), port);

    /// <summary>
    /// Streaming decoder: feed raw bytes, get complete frames back via the callback. Tolerant of
    /// libraries that fragment or coalesce reads.
    /// </summary>
    public sealed class Decoder
    {
        private readonly List<byte> _buf = new();
        private bool _inFrame;
        private bool _escape;

        public event Action<byte, byte, byte[]>? FrameReceived; // (port, command, payload)

        public void Feed(ReadOnlySpan<byte> data)
        {
            foreach (byte b in data)
            {
                if (!_inFrame)
                {
                    if (b == Fend) _inFrame = true;
                    continue;
                }
                if (b == Fend)
                {
                    // Back-to-back FENDs leave the buffer empty and are skipped; a frame ending
                    // mid-escape is dropped.
                    if (!_escape && _buf.Count >= 1)
                    {
                        byte header = _buf[0];
                        byte port = (byte)((header >> 4) & 0x0F);
                        byte cmd = (byte)(header & 0x0F);
                        // Byte 0 is the port/command header, so the payload is everything after
                        // it; a header-only frame yields an empty payload.
                        var payload = _buf.Skip(1).ToArray();
                        FrameReceived?.Invoke(port, cmd, payload);
                    }
                    _buf.Clear();
                    _escape = false;
                    // stay in frame: next FEND starts a new one
                    continue;
                }
                if (_escape)
                {
                    if (b == Tfend) _buf.Add(Fend);
                    else if (b == Tfesc) _buf.Add(Fesc);
                    else { _buf.Clear(); _escape = false; _inFrame = false; continue; } // corrupt escape
                    _escape = false;
                    continue;
                }
                if (b == Fesc) { _escape = true; continue; }
                _buf.Add(b);
            }
        }

        /// <summary>
        /// Call after reopening the port so leftover bytes from an earlier stream are not joined
        /// onto the next frame.
        /// </summary>
        public void Reset()
        {
            _buf.Clear();
            _inFrame = false;
            _escape = false;
        }
    }
}
