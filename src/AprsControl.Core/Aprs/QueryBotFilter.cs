using System;
using System.Collections.Generic;

namespace AprsControl.Core.Aprs;

/// <summary>
/// Well-known APRS weather query bots. Their replies are useful for WX tools, but they are not real
/// chat partners and should not appear in the normal conversation list or bubbles.
/// </summary>
public static class QueryBotFilter
{
    public const string HideSettingKey = "chat.hide_query_bots";

    private static readonly HashSet<string> HiddenBaseCallsigns = new(StringComparer.OrdinalIgnoreCase)
    {
        "WXBOT"
    };

    /// <summary>
    /// Matches on base callsign, so every SSID of a listed bot counts; comparison ignores case.
    /// </summary>
    public static bool IsQueryBot(string? callsign)
    {
        string baseCall = OwnStationIdentity.BaseCallsign(callsign);
        return baseCall.Length > 0 && HiddenBaseCallsigns.Contains(baseCall);
    }

    /// <summary>
    /// Bots are hidden only when the setting under HideSettingKey is on.
    /// </summary>
    public static bool ShouldHideFromChat(string? fromCall, bool hideEnabled)
    {
        return hideEnabled && IsQueryBot(fromCall);
    }
}
