using AprsControl.Core.Ax25;

namespace AprsControl.Core.Aprs;

/// <summary>
/// The standardized AX.25 TOCALL used by every AprsControl chat-class packet
/// destined for RF: direct messages, room messages, ACK/REJ control text,
/// and protocol tokens that share this service identity.
/// </summary>
public static class AprsToCall
{
    public const string Callsign = "APZMSG";

    /// <summary>
    /// SSID 0 with both flag bits clear, as a plain destination with no digipeat or command
    /// marking.
    /// </summary>
    public static Ax25Address CreateAddress() => new(Callsign, 0, false, false);

    /// <summary>Parses the configured TOCALL, falling back to <see cref="Callsign"/> when useless.</summary>
    public static Ax25Address Resolve(string? configured)
    {
        // A configured value is kept only if it is non-blank, parses as an address and is not the
        // generic "APRS"; any failure silently yields the built-in call.
        return !string.IsNullOrWhiteSpace(configured)
            && Ax25Address.TryParse(configured, out var address)
            && !IsObsoleteGeneric(address.Callsign)
            ? address
            : CreateAddress();
    }

    /// <summary>
    /// True for the old generic default "APRS" (any case, surrounding
    /// whitespace ignored), which is rejected rather than propagated.
    /// </summary>
    public static bool IsObsoleteGeneric(string? callsign)
        => string.Equals(callsign?.Trim(), "APRS", StringComparison.OrdinalIgnoreCase);

    /// <summary>Formats an Internet-origin packet's TOCALL the same way the RF path stamps it.</summary>
    public static string FormatIsPacket(string sourceCallSsid, string info)
        => $"{sourceCallSsid}>{Callsign},TCPIP*:{info}";
}
