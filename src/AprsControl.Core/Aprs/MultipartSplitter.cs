/*
 * Prepares outgoing chat text and filter strings for APRS-IS. SplitChat wraps text into a limited
 * number of lines and numbers them when there is more than one. NormalizeThreadKey and
 * IsBulletinAddressee give the addressee rules used for thread matching. DedupeDefaults holds the
 * echo window and payload trimming. MessengerUniverse builds the server-side filter from relay
 * prefixes, user tokens, the station's callsign, the messenger destinations and joined groups.
 */
namespace AprsControl.Core.Aprs;

/// <summary>Wrap short chats to APRS-IS limits (~67 chars body).</summary>
public static class MultipartSplitter
{
    public const int MaxBody = 67;

    public static IReadOnlyList<string> SplitChat(string text, int maxParts = 3)
    {
        // Line endings become \n so each line wraps as its own paragraph; empty or whitespace-only
        // text gives no parts.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        var single = Wrap(text, MaxBody);
        if (single.Count == 1)
            return single;

        // If full-width wrapping already exceeds the limit, narrower wrapping would too, so it
        // fails early.
        if (single.Count > maxParts)
            throw new InvalidOperationException(
                $"Message needs {single.Count} APRS lines (max {maxParts}). Shorten the text.");

        // Re-wraps four characters narrower to leave room for the "i/n " prefix. This can add a
        // line, hence the second check.
        var parts = Wrap(text, MaxBody - 4);
        if (parts.Count > maxParts)
            throw new InvalidOperationException(
                $"Message needs {parts.Count} APRS lines (max {maxParts}). Shorten the text.");

        var total = parts.Count;
        var result = new List<string>(total);
        for (var i = 0; i < total; i++)
            result.Add($"{i + 1}/{total} {parts[i]}");
        return result;
    }

    private static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var rest = paragraph;
            while (rest.Length > width)
            {
                // Searches backward from index width for a space. If none lies in the second half
                // (including -1), the line is hard-cut at width. At width 10, "aaaa bbbbbbbbbbbb"
                // has its space at 4, below 5, so the first line is "aaaa bbbbb".
                var cut = rest.LastIndexOf(' ', width);
                if (cut < width / 2)
                    cut = width;
                lines.Add(rest[..cut].TrimEnd());
                rest = rest[cut..].TrimStart();
            }

            // Blank paragraphs are kept as empty lines, so intentional line breaks survive.
            if (rest.Length > 0 || paragraph.Length == 0)
                lines.Add(rest);
        }

        return lines;
    }

    /// <summary>APRS messages use padded 9-char addressees; match echoes and threads consistently.</summary>
    public static string NormalizeThreadKey(string callOrChannel)
    {
        var k = callOrChannel.Trim().ToUpperInvariant();
        // Longer keys are cut to nine characters, the padded addressee width.
        return k.Length <= 9 ? k : k[..9];
    }

    public static bool IsBulletinAddressee(string addressee)
        => addressee.StartsWith("BLN", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Deduplicate mirrored messages and terminal echoes within a short window.</summary>
public static class DedupeDefaults
{
    public static readonly TimeSpan FingerprintWindow = TimeSpan.FromSeconds(90);

    /// <summary>Strip trailing CR/LF/NUL before APRS-IS dedupe keys.</summary>
    public static string NormalizePayload(string payload)
        => (payload ?? "").TrimEnd('\r', '\n', '\0');
}

/// <summary>APRS-IS client filters for open msg-ap messaging.</summary>
public static class MessengerUniverse
{
    public const string UnprotoFilter = "u/APEMSG";
    public const string ProductUnprotoFilter = "u/APZMSG";
    public const string PublicGroupFilter = "u/CQ";
    public const string LegacyPublicGroupFilter = "u/CQCQCQ";

    public static string ComposeAprsIsFilter(string userFilter, string callsign,
        bool globalMessages = false, IReadOnlyList<string> relayPrefixes = null,
        IReadOnlyList<string> joinedGroups = null)
    {
        var tokens = new List<string>();
        // A relay addressee filter takes the place of t/m, and a t/m from the user is then dropped
        // below.
        var relayFilter = CallsignPrefixFilter.ToAddresseeFilter(relayPrefixes);
        if (relayFilter.Length > 0)
            tokens.Add(relayFilter);
        else if (globalMessages)
            tokens.Add("t/m");

        foreach (var token in (userFilter ?? "")
                     .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (token.Equals("t/m", StringComparison.OrdinalIgnoreCase)
                && (relayFilter.Length > 0 || globalMessages))
                continue;
            // Duplicates are compared ignoring case, and the first spelling is kept.
            if (!Contains(tokens, token))
                tokens.Add(token);
        }

        var mine = OwnStationIdentity.BaseCallsign(callsign);
        if (mine.Length > 0)
        {
            var g = "g/" + mine;
            if (!Contains(tokens, g))
                tokens.Add(g);
        }

        foreach (var unproto in new[] { UnprotoFilter, ProductUnprotoFilter })
        {
            if (!Contains(tokens, unproto))
                tokens.Add(unproto);
        }

        foreach (var group in joinedGroups ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(group))
                continue;
            var canon = UnprotoGroup.CanonicalizeGroupName(group);
            if (canon.Length == 0)
                continue;
            var u = "u/" + canon;
            if (!Contains(tokens, u))
                tokens.Add(u);
            // Joining the default group also subscribes to the legacy CQCQCQ destination.
            if (UnprotoGroup.IsDefaultGroup(canon) && !Contains(tokens, LegacyPublicGroupFilter))
                tokens.Add(LegacyPublicGroupFilter);
        }

        // Example: no relay prefixes, globalMessages true and user filter "r/1/2/50 t/m" give "t/m
        // r/1/2/50", then g/ with the base call, then u/APEMSG u/APZMSG.
        return string.Join(" ", tokens);
    }

    private static bool Contains(List<string> tokens, string token)
        => tokens.Exists(t => t.Equals(token, StringComparison.OrdinalIgnoreCase));
}
