using System.Text.RegularExpressions;

namespace AprsControl.Core.Aprs;

/// <summary>
/// Open UNPROTO group channels: plain text sent to a group name as the AX.25 destination
/// (default group CQ, formerly CQCQCQ). A channel body may carry its sender as "CALL: text".
/// </summary>
public static class UnprotoGroup
{
    public const string DefaultGroup = "CQ";
    public const string LegacyDefaultGroup = "CQCQCQ";

    // Data type identifiers that make an info field an APRS report rather than plain text.
    private const string AprsDataTypes = "!=/@;)`'\u001C\u001D:$_<>?{}[*#%&+,.T";

    private static readonly Regex GroupName = new("^[A-Za-z0-9]{1,6}$", RegexOptions.Compiled);

    private static readonly Regex SenderPrefix =
        new(@"^\s*([A-Za-z0-9]{1,6}(?:-[0-9]{1,2})?):\s?(.*)$", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>1-6 letters or digits, the width of an AX.25 destination without SSID.</summary>
    public static bool IsValidGroupName(string name) => name is not null && GroupName.IsMatch(name.Trim());

    /// <summary>Upper-case group name, the legacy CQCQCQ mapped to CQ; "" when the name is not valid.</summary>
    public static string CanonicalizeGroupName(string name)
    {
        if (!IsValidGroupName(name)) return "";
        var g = name.Trim().ToUpperInvariant();
        return g == LegacyDefaultGroup ? DefaultGroup : g;
    }

    public static bool IsDefaultGroup(string name) => CanonicalizeGroupName(name) == DefaultGroup;

    /// <summary>
    /// Destinations that carry group chat to everyone: the default group (and its legacy name) and
    /// the messenger/product UNPROTO tocalls.
    /// </summary>
    public static bool IsUnprotoChatDestination(string destination)
    {
        var d = (destination ?? "").Trim().ToUpperInvariant();
        var dash = d.IndexOf('-');
        if (dash >= 0) d = d[..dash];
        return IsDefaultGroup(d) || d == EmsgPresence.DestCall || d == AprsToCall.Callsign;
    }

    /// <summary>Printable text that does not start with an APRS data type identifier.</summary>
    public static bool IsPlainGroupText(string info)
    {
        if (string.IsNullOrWhiteSpace(info)) return false;
        if (AprsDataTypes.Contains(info[0]) && !(info[0] == 'T' && !info.StartsWith("T#", StringComparison.Ordinal)))
            return false;
        return !info.Any(c => char.IsControl(c) && c is not ('\r' or '\n'));
    }

    /// <summary>Splits "CALL: text" (CALL an AX.25 call with optional SSID); false when there is no such prefix.</summary>
    public static bool TrySplitSenderPrefix(string body, out string sender, out string remainder)
    {
        sender = "";
        remainder = body ?? "";
        var m = SenderPrefix.Match(remainder);
        if (!m.Success || !m.Groups[1].Value.Any(char.IsAsciiDigit)) return false;
        sender = m.Groups[1].Value.ToUpperInvariant();
        remainder = m.Groups[2].Value;
        return true;
    }

    /// <summary>
    /// What a channel bubble shows: the sender label and the text without its prefix. Our own
    /// messages (or outgoing ones) get no label.
    /// </summary>
    public static (string? from, string text) BubbleContent(string direction, string body, string myCall)
    {
        if (!TrySplitSenderPrefix(body, out var sender, out var text))
            return (null, body ?? "");
        var own = direction == "out" || OwnStationIdentity.IsOwn(myCall, sender);
        return (own ? null : sender, text);
    }
}
