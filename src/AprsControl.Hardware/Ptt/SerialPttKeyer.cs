/*
 * Keys a radio by raising DTR or RTS on a serial port named in a spec, and Unkey lowers that line
 * and closes the port. The open port and the chosen line are kept between the two calls, so Unkey
 * drops the line the last Key raised.
 */
using System.IO.Ports;

namespace AprsControl.Hardware.Ptt;

/// <summary>Keys a radio through the DTR or RTS line of a serial port (spec "&lt;port&gt; DTR" / "&lt;port&gt; RTS").</summary>
public sealed class SerialPttKeyer
{
    private SerialPort? _port;
    private bool _dtr;

    public bool IsKeyed { get; private set; }

    public (bool ok, string? error) Key(string pttSpec)
    {
        var spec = (pttSpec ?? "").Trim();
        // The line is the last space-separated word and the rest is the port name, so "COM3 dtr"
        // gives sp 4, line "DTR" and port "COM3". A spec with no inner space gives "" and is
        // refused.
        int sp = spec.LastIndexOf(' ');
        var line = sp > 0 ? spec[(sp + 1)..].ToUpperInvariant() : "";
        if (line is not ("DTR" or "RTS"))
            return (false, $"PTT spec '{spec}' is not '<port> DTR' or '<port> RTS'.");
        var name = spec[..sp].Trim();
        try
        {
            // An open port with the same name is reused; any other port is released first, so only
            // one port is held.
            if (_port is null || _port.PortName != name || !_port.IsOpen)
            {
                Unkey();
                _port = new SerialPort(name) { Handshake = Handshake.None };
                _port.Open();
            }
            _dtr = line == "DTR";
            if (_dtr) _port.DtrEnable = true; else _port.RtsEnable = true;
            IsKeyed = true;
            return (true, null);
        }
        catch (Exception ex)
        {
            // After a failed open or line change, no port is held and IsKeyed is false.
            Unkey();
            return (false, $"{name}: {ex.Message}");
        }
    }

    /// <summary>Drops the keyed line and closes the port; harmless when nothing is keyed.</summary>
    public void Unkey()
    {
        var port = _port;
        _port = null;
        IsKeyed = false;
        if (port is null) return;
        try
        {
            if (port.IsOpen)
            {
                if (_dtr) port.DtrEnable = false; else port.RtsEnable = false;
            }
        }
        catch (Exception) { }
        port.Dispose();
    }
}
