namespace AprsControl.Core.Ax25;

/// <summary>
/// NewN-style hop budget for RF digipeater paths: 0..8 hops as a single canonical path string.
/// One source of truth for the editor, attempt, delivery budgets and propagation.
/// </summary>
public static class NewNHopPath
{
    public const int MinHops = 0;
    public const int MaxHops = 8;
    public const int DefaultHops = 3;
    public const string SettingKey = "msg.hops";

    /// <summary>
    /// Clamp an untrusted operator hop count to the budget: negative collapses to zero, anything
    /// above the budget collapses to the maximum rather than bouncing the value.
    /// </summary>
    public static int Clamp(int hops) => hops < MinHops ? MinHops : (hops > MaxHops ? MaxHops : hops);

    /// <summary>
    /// Parse a stored hop count back into the budget. Invalid or missing values, and numbers outside
    /// 0..MaxHops, use the clamped fallback instead.
    /// </summary>
    public static int Parse(string? stored, int defaultHops = DefaultHops)
    {
        // A stored value outside 0..8 is rejected outright, not clamped; for example "12" returns
        // the fallback instead of 8.
        if (int.TryParse(stored?.Trim(), out var v) && v >= MinHops && v <= MaxHops)
        {
            return v;
        }

        // The fallback is clamped too, so a bad default cannot leave the budget.
        return Clamp(defaultHops);
    }

    /// <summary>Hop alias list for this budget, first transmit first: 1=[WIDE1-1], 2=[WIDE1-1,WIDE2-1], 0=[].</summary>
    public static IReadOnlyList<string> ForHopCount(int hops)
    {
        // Clamped first, so the switch only ever sees 0..8.
        hops = Clamp(hops);
        // From 3 hops on, the path has a WIDE1-1 fill-in plus one WIDEn-n for the rest; for
        // example 5 gives WIDE1-1,WIDE4-4, and 8 gives WIDE1-1,WIDE7-7.
        return hops switch
        {
            0 => Array.Empty<string>(),
            1 => new[] { "WIDE1-1" },
            2 => new[] { "WIDE1-1", "WIDE2-1" },
            _ => new[] { "WIDE1-1", $"WIDE{hops - 1}-{hops - 1}" }
        };
    }

    /// <summary>Comma-separated action path for AX.25 (empty for direct).</summary>
    public static string ToCanonical(int hops) =>
        string.Join(",", ForHopCount(hops));

    /// <summary>
    /// Aliases that fail to parse are skipped, so the list can be shorter than the one ForHopCount
    /// returns.
    /// </summary>
    public static IReadOnlyList<Ax25Address> ToAddresses(int hops)
    {
        var list = new List<Ax25Address>();
        foreach (var alias in ForHopCount(hops))
        {
            if (Ax25Address.TryParse(alias, out var addr))
            {
                list.Add(addr);
            }
        }

        return list;
    }
}
