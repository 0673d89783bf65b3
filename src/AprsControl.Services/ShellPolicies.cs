using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;

namespace AprsControl.Services;

/// <summary>Decides whether first-run onboarding can be skipped.</summary>
public static class OnboardingPolicy
{
    /// <summary>
    /// Complete only when onboarding was finished and the stored identity is still usable: a real
    /// base callsign (not NOCALL), a name and a valid position.
    /// </summary>
    public static bool IsIdentityComplete(bool onboardingDone, string call, string name, string lat, string lon)
    {
        if (!onboardingDone || string.IsNullOrWhiteSpace(name))
            return false;
        if (!BaseCallsign.TryNormalize(call ?? "", out var normalized)
            || normalized.Equals("NOCALL", StringComparison.OrdinalIgnoreCase))
            return false;
        return GeoFormat.TryParseValue(lat ?? "", out var la) && GeoFormat.TryParseValue(lon ?? "", out var lo)
            && la is >= -90 and <= 90 && lo is >= -180 and <= 180;
    }
}

/// <summary>Unread count shown in the title, taskbar badge and tray.</summary>
public static class UnreadBadgeCount
{
    public const int Cap = 99;

    /// <summary>Sum of chat and ICS-213 unread; negative inputs count as zero.</summary>
    public static int Combine(int chat, int ics) => Math.Max(0, chat) + Math.Max(0, ics);

    /// <summary>Badge text: null for nothing unread, "99+" above the cap.</summary>
    public static string? Format(int count) =>
        count <= 0 ? null : count > Cap ? Cap + "+" : count.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
