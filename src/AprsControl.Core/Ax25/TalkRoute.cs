using System;

namespace AprsControl.Core.Ax25;

/// <summary>How Talk chooses an explicit radio route for a chosen recipient.</summary>
public static class TalkRoute
{
    /// <summary>
    /// Learn from a received frame. RF origins use Via; Internet origins return false (deliver APRS-IS).
    /// </summary>
    public static bool TryFromReceivedFrame(Ax25Frame frame, out string path)
    {
        path = "";
        // The Internet check comes first, so a gated frame never yields an RF path even if its
        // digis have repeated.
        if (IsInternetOrigin(frame))
        {
            return false;
        }

        var route = RouteDiscovery.Discover(frame);
        if (route.Hops.Count > 0)
        {
            path = RouteDiscovery.PathToString(route.Hops);
            return true;
        }

        // Heard direct is reported as success with an empty path, meaning send with no
        // digipeaters.
        if (route.HeardDirect)
        {
            path = "";
            return true;
        }

        // Relayed only through generic aliases gives no usable route, so the caller gets false.
        return false;
    }

    /// <summary>True when the heard frame entered the RF world via APRS-IS (not radio).</summary>
    public static bool IsInternetOrigin(Ax25Frame frame)
    {
        // A leading '}' marks third-party traffic, which here counts as carried over the Internet.
        if (frame.InfoText.StartsWith('}'))
        {
            return true;
        }

        return HasInternetHop(frame);
    }

    private static bool HasInternetHop(Ax25Frame frame)
    {
        foreach (var d in frame.Digipeaters)
        {
            var call = d.ToCallSsid();
            if (call.StartsWith("TCPIP", StringComparison.OrdinalIgnoreCase)
                || call.StartsWith("TCPXX", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // q-construct hops from APRS-IS start with 'q' and a letter, such as qAR; the case of
            // the 'q' is ignored.
            if (call.Length >= 2 && (call[0] == 'q' || call[0] == 'Q') && char.IsLetter(call[1]))
            {
                return true;
            }
        }

        return false;
    }
}
