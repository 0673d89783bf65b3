namespace AprsControl.Core.Aprs;

/// <summary>The APRS-IS login passcode of a callsign.</summary>
public static class AprsPasscode
{
    /// <summary>
    /// The standard APRS-IS hash of the base callsign (SSID dropped, upper case): start 0x73E2, XOR
    /// each character pair high byte then low byte, keep 15 bits.
    /// </summary>
    public static int Compute(string callsign)
    {
        var call = (callsign ?? "").Trim().ToUpperInvariant();
        var dash = call.IndexOf('-');
        if (dash >= 0) call = call[..dash];
        var hash = 0x73E2;
        for (var i = 0; i < call.Length; i += 2)
        {
            hash ^= call[i] << 8;
            if (i + 1 < call.Length) hash ^= call[i + 1];
        }
        return hash & 0x7FFF;
    }
}
