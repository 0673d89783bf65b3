using System.IO.Ports;
using System.Text;

namespace AprsControl.Hardware.Tnc;

/// <summary>Opening a TNC serial port and short command/reply exchanges before KISS starts.</summary>
internal static class SerialLink
{
    /// <summary>Opens 8N1 without flow control and asserts DTR/RTS where the device has modem lines (a pty has none).</summary>
    public static SerialPort Open(string portName, int baudRate)
    {
        var port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { Handshake = Handshake.None };
        port.Open();
        try { port.DtrEnable = true; port.RtsEnable = true; } catch (IOException) { }
        return port;
    }

    public static Task WriteAsync(SerialPort port, byte[] bytes, CancellationToken ct)
        => port.BaseStream.WriteAsync(bytes, 0, bytes.Length, ct);

    public static Task WriteLineAsync(SerialPort port, string line, CancellationToken ct)
        => WriteAsync(port, Encoding.ASCII.GetBytes(line + "\r"), ct);

    /// <summary>Waits, then returns whatever bytes arrived meanwhile.</summary>
    public static async Task<byte[]> ReadPendingAsync(SerialPort port, int waitMs, CancellationToken ct)
    {
        await Task.Delay(waitMs, ct);
        var n = port.BytesToRead;
        var buf = new byte[n];
        var read = n > 0 ? port.Read(buf, 0, n) : 0;
        return buf[..read];
    }

    /// <summary>Printable text of a reply; other bytes shown as &lt;XX&gt;.</summary>
    public static string Printable(byte[] bytes)
    {
        var sb = new StringBuilder();
        foreach (var b in bytes)
        {
            if (b is >= 0x20 and < 0x7F) sb.Append((char)b);
            else if (b is (byte)'\r' or (byte)'\n') sb.Append(' ');
            else sb.Append($"<{b:X2}>");
        }
        return sb.ToString().Trim();
    }
}
