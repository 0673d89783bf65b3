/*
 * Compares callsigns after trimming whitespace and trailing '*' and converting to uppercase. A
 * candidate counts as the own station when it equals the configured callsign, or the configured
 * callsign's base before its first dash. For example, configured "N0CALL-9" matches "N0CALL-9" and
 * "N0CALL" but not "N0CALL-7". Configured "N0CALL" does not match "N0CALL-9".
 */
using System;

namespace AprsControl.Core.Aprs;

/// <summary>
/// Identifies packets from this operator's own station (or its packet SSIDs) vs other operators/weather stations.
/// </summary>
public static class OwnStationIdentity
{
    public static bool IsOwn(string? configuredCallsign, string? candidateCallsign)
    {
        string own = Normalize(configuredCallsign);
        string other = Normalize(candidateCallsign);
        if (own.Length == 0 || other.Length == 0)
        {
            return false;
        }

        if (string.Equals(own, other, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        int dash = own.IndexOf('-');
        string ownBase = dash >= 0 ? own[..dash] : own;
        return string.Equals(ownBase, other, StringComparison.OrdinalIgnoreCase);
    }

    public static string BaseCallsign(string? callsign)
    {
        string normalized = Normalize(callsign);
        int dash = normalized.IndexOf('-');
        return dash >= 0 ? normalized[..dash] : normalized;
    }

    private static string Normalize(string? callsign)
    {
        return (callsign ?? string.Empty).Trim().TrimEnd('*').ToUpperInvariant();
    }
}
