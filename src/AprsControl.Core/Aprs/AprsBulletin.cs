using System;
using System.Collections.Generic;
using System.Linq;

namespace AprsControl.Core.Aprs;

/// <summary>
/// APRS BLN / NWS bulletin addressing. Bulletins and NWS weather advisories are ordinary APRS
/// messages to a BLNx... addressee (APRS 1.2 / aprs101). Everything is pure and UI-free so the
/// addressing and GROUP filtering can be unit tested.
/// </summary>
public static class AprsBulletin
{
    /// <summary>Settings key for the subscribed bulletin/NWS groups (comma-separated).</summary>
    public const string JoinedSettingKey = "chat.bulletins.joined";

    /// <summary>APRS message addressees and subscription patterns are at most 9 characters.</summary>
    public const int MaxSubscriptionLength = 9;

    /// <summary>
    /// Bulletin / NWS GROUP filters the operator can subscribe to with one click: the pattern and a
    /// localization key for its label. Anything else can still be typed in the field.
    /// </summary>
    public static readonly IReadOnlyList<SuggestedAprsGroup> SuggestedJoins =
    [
        new SuggestedAprsGroup("EQ", "Chat.JoinBulletin.Suggest.EQ"),
        new SuggestedAprsGroup("ALER", "Chat.JoinBulletin.Suggest.ALER"),
        new SuggestedAprsGroup("SISM", "Chat.JoinBulletin.Suggest.SISM"),
        new SuggestedAprsGroup("ONDA", "Chat.JoinBulletin.Suggest.ONDA"),
        new SuggestedAprsGroup("EMRG", "Chat.JoinBulletin.Suggest.EMRG"),
        new SuggestedAprsGroup("WX", "Chat.JoinBulletin.Suggest.WX"),
    ];

    /// <summary>Trim + uppercase + cap to the APRS addressee width; empty on null/blank.</summary>
    public static string NormalizeAddressee(string? addressee)
    {
        if (string.IsNullOrWhiteSpace(addressee))
        {
            return "";
        }

        var s = addressee.Trim().ToUpperInvariant();
        // Longer addressees are truncated to 9 characters rather than rejected.
        return s.Length <= MaxSubscriptionLength ? s : s[..MaxSubscriptionLength];
    }

    /// <summary>
    /// Normalize a typed GROUP subscription pattern: strip ALL internal whitespace, uppercase, cap to
    /// 9 chars. Unlike a placeholder thread key, a pattern never gets a BLN prefix added.
    /// </summary>
    public static string CanonicalSubscription(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        // Whitespace is removed before the length cap, so "BLN 1 WX" becomes "BLN1WX" and not a
        // truncated form.
        var cleaned = new string(name.Trim().ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray());
        return cleaned.Length <= MaxSubscriptionLength ? cleaned : cleaned[..MaxSubscriptionLength];
    }

    /// <summary>
    /// Valid GROUP pattern: 1–9 normalized chars, letters/digits only, and a BLN-prefixed pattern
    /// must have at least 4 chars.
    /// </summary>
    public static bool IsValidSubscription(string? name)
    {
        var s = CanonicalSubscription(name);
        if (s.Length is < 1 or > MaxSubscriptionLength)
        {
            return false;
        }

        if (!s.All(char.IsLetterOrDigit))
        {
            return false;
        }

        // A bare "BLN" pattern would match every bulletin, so at least one more character is
        // required.
        if (s.StartsWith("BLN", StringComparison.Ordinal) && s.Length < 4)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The group token after "BLN" and the line character (BLN1WX → WX); "" when the addressee is
    /// not a BLN address longer than four characters.
    /// </summary>
    public static string GroupToken(string? addressee)
    {
        var a = NormalizeAddressee(addressee);
        // Needs "BLN", a line character and at least one more character; "BLN1" alone has no group
        // token.
        if (a.Length <= 4 || !a.StartsWith("BLN", StringComparison.Ordinal))
        {
            return "";
        }

        // Index 4 skips "BLN" and the single line character, so BLN1WX gives "WX".
        return a[4..].Trim();
    }

    /// <summary>
    /// True if a message addressed to <paramref name="addressee"/> (which must be a BLN address)
    /// belongs in <paramref name="subscription"/>'s thread/filter: exact match, a BLN-prefixed
    /// pattern longer than four chars used as a prefix, or a bare GROUP pattern matching the start
    /// of the group token (EQ matches BLN1EQ).
    /// </summary>
    public static bool Matches(string? addressee, string? subscription)
    {
        var a = NormalizeAddressee(addressee);
        var sub = CanonicalSubscription(subscription);
        if (a.Length == 0 || sub.Length == 0)
        {
            return false;
        }

        // Only BLN addressees take part; ordinary messages never match a subscription.
        if (!a.StartsWith("BLN", StringComparison.Ordinal))
        {
            return false;
        }

        if (a.Equals(sub, StringComparison.Ordinal))
        {
            return true;
        }

        if (sub.StartsWith("BLN", StringComparison.Ordinal))
        {
            // A subscription of "BLN" plus at most one character is too broad to use as a prefix;
            // only an exact match, already checked above, is accepted.
            if (sub.Length <= 4)
            {
                return false;
            }

            // A BLN pattern is a prefix of the whole addressee, for example BLN1 matches BLN1EQ
            // and BLN1WX.
            return a.StartsWith(sub, StringComparison.Ordinal);
        }

        var token = GroupToken(a);
        // A bare pattern is compared with the group token only, so "EQ" matches BLN1EQ and BLN2EQX
        // but not BLNEQ1.
        return token.Equals(sub, StringComparison.Ordinal) || token.StartsWith(sub, StringComparison.Ordinal);
    }

    /// <summary>
    /// An empty subscription list never matches.
    /// </summary>
    public static bool MatchesAny(string? addressee, IEnumerable<string> subscriptions)
    {
        foreach (var s in subscriptions)
        {
            if (Matches(addressee, s))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decode the stored subscription list (comma-separated), dropping blanks and invalid entries
    /// and de-duplicating case-insensitively while keeping first-seen order.
    /// </summary>
    public static IReadOnlyList<string> ParseList(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return Array.Empty<string>();
        }

        // Entries are canonicalized before validation and de-duplication, so " eq " and "EQ"
        // collapse to one "EQ".
        return stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(CanonicalSubscription)
            .Where(IsValidSubscription)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Encode a subscription list for the comma-separated setting string.</summary>
    public static string FormatList(IEnumerable<string> subscriptions)
        => string.Join(",", subscriptions
            .Select(CanonicalSubscription)
            .Where(IsValidSubscription)
            .Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The thread key for a subscribed-but-empty bulletin/NWS filter so it still shows in the chat
    /// list as a placeholder before anything arrives: a BLN-prefixed pattern is used as is; any
    /// other pattern gets the "BLN1" prefix (EQ → BLN1EQ), capped to 9 chars.
    /// </summary>
    public static string PlaceholderThreadKey(string? subscription)
    {
        var sub = CanonicalSubscription(subscription);
        if (sub.StartsWith("BLN", StringComparison.Ordinal))
        {
            // A BLN pattern is used as is; NormalizeAddressee only re-applies the 9-character cap.
            return NormalizeAddressee(sub);
        }

        var typed = "BLN1" + sub;
        // Adding "BLN1" can push past 9 characters; a 9-character pattern loses its last four
        // characters.
        return typed.Length <= MaxSubscriptionLength ? typed : typed[..MaxSubscriptionLength];
    }
}
