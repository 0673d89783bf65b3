namespace AprsControl.Core.Ax25;

/// <summary>
/// ICS-213 file-propagation hop budget over radio. A flooding path (generic aliases such as
/// WIDE2-2) is never used for a file. One shared ceiling so the editor and the file builds
/// cannot silently disagree.
/// </summary>
public static class IcsRfPath
{
    /// <summary>Hard ceiling for one message-level ICS-213 file.</summary>
    public const int MaxFileWideHops = 1;

    /// <summary>
    /// Clamp an operator hop count to the file ceiling: exactly zero or one hop. Negative collapses to
    /// zero; anything above the ceiling collapses to one.
    /// </summary>
    public static int ClampFileHopCount(int hops) => hops > 0 ? MaxFileWideHops : 0;

    /// <summary>True when the path is a generic flooding path, not one concrete station.</summary>
    public static bool IsFloodPath(string? path)
    {
        IReadOnlyList<Ax25Address> hops;
        try
        {
            // A malformed path is not reported as a flood; callers that need a usable path check
            // validity separately.
            hops = DirectMessageRoute.ParseCanonicalPath(path);
        }
        catch (ArgumentException)
        {
            return false;
        }

        if (hops.Count == 0)
        {
            return false;
        }

        // Only generic aliases decide flooding; named stations in the same path do not change the
        // result.
        var generics = hops.Where(h => RouteDiscovery.IsGenericAlias(h.ToCallSsid())).ToList();

        // Several generic aliases -> multiple digipeaters will repeat. A single WIDE1 alias is tolerated.
        if (generics.Count >= 2)
        {
            // Two or more generic hops means a flood even when both are WIDE1, for example
            // "WIDE1-1,WIDE1-1".
            return true;
        }

        foreach (var g in generics)
        {
            var baseName = g.ToCallSsid().Split('-')[0].ToUpperInvariant();
            // A lone WIDE1 is a single fill-in hop and stays within the one-hop file ceiling.
            if (baseName.Equals("WIDE1", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Any other single WIDEn alias, such as WIDE2-2, can be repeated by several
            // digipeaters.
            if (baseName.StartsWith("WIDE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (baseName.StartsWith("TRACE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // A single RELAY, GATE or other non-WIDE, non-TRACE alias is not treated as a flood.
        return false;
    }

    /// <summary>
    /// Suggest the last-heard trail in its normalized form, flood or not; empty when it is not a valid path.
    /// </summary>
    public static string SuggestLastHeard(string? lastHeardPath)
    {
        try
        {
            // Flood paths pass through here unchanged; SafeFilePath is the variant that blanks
            // them.
            return DirectMessageRoute.NormalizeManualPath(lastHeardPath);
        }
        catch (ArgumentException)
        {
            return "";
        }
    }

    /// <summary>
    /// Canonical path from stored last-heard hops that keeps only named stations; generic aliases
    /// are dropped and no WIDE alias is synthesized.
    /// </summary>
    public static string NamedLastHeard(string? path)
    {
        try
        {
            // Generic hops are dropped after parsing, so "WIDE1-1,N0CALL-3" gives "N0CALL-3" and
            // an all-generic path gives "".
            var hops = DirectMessageRoute.ParseCanonicalPath(path)
                .Where(h => !RouteDiscovery.IsGenericAlias(h.ToCallSsid()))
                .Select(h => h.ToCallSsid())
                .ToList();
            return string.Join(",", hops);
        }
        catch (ArgumentException)
        {
            return "";
        }
    }

    /// <summary>True when stored last-heard is direct or names at least one concrete station.</summary>
    public static bool IsUsableLastHeard(string? path)
    {
        try
        {
            var hops = DirectMessageRoute.ParseCanonicalPath(path);
            // An empty hop list counts as usable because it means direct delivery.
            return hops.Count == 0 || hops.Any(h => !RouteDiscovery.IsGenericAlias(h.ToCallSsid()));
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the route mode is "hops" and a learned route is available.
    /// </summary>
    public static bool ShouldPreferLearned(string? mode, bool hasLearnedRoute)
        => DirectMessageRoute.NormalizeMode(mode) == DirectMessageRoute.HopsMode && hasLearnedRoute;

    /// <summary>
    /// A safe default route for a new file: flood paths give an empty path, anything else is normalized.
    /// </summary>
    public static string SafeFilePath(string? path)
        => IsFloodPath(path) ? "" : SuggestLastHeard(path);

    /// <summary>
    /// The one canonical path source for the ICS-213 compose box and its hop/"+" controls. Learned
    /// mode on fallback shows the named stations of the manual path. Otherwise it takes the manual
    /// override when one is present, else the effective path, and shows its named stations; when
    /// none are named it shows the normalized path unless that is unusable or a flood. Other modes
    /// show the safe default of the effective path, never a generic flood.
    /// </summary>
    public static string PathForComposeBox(
        string? mode,
        string? effectivePath,
        string? manualPath,
        bool usesFallback)
    {
        if (DirectMessageRoute.NormalizeMode(mode) == DirectMessageRoute.LearnedMode)
        {
            if (usesFallback)
            {
                // On fallback only the manual path's named stations are shown; the effective path
                // is not consulted.
                return NamedLastHeard(manualPath);
            }

            var candidate = string.IsNullOrWhiteSpace(manualPath) ? effectivePath : manualPath;
            var named = NamedLastHeard(candidate);
            if (named.Length > 0)
            {
                return named;
            }

            // With no named stations, only a direct path can reach the normalization below,
            // because a path of only aliases is unusable.
            if (!IsUsableLastHeard(candidate) || IsFloodPath(candidate))
            {
                return "";
            }

            return SuggestLastHeard(candidate);
        }

        // Every other mode shares the file default, so a flood effective path shows an empty box.
        return SafeFilePath(effectivePath);
    }

    /// <summary>
    /// Flood → no digipeaters (empty hops). Otherwise the hops are returned unchanged as a new list.
    /// </summary>
    public static IReadOnlyList<Ax25Address> HopsForFile(IEnumerable<Ax25Address> hops)
    {
        // An input that is already a list is used as is; only other sequences are materialized
        // before being enumerated.
        var list = hops as IList<Ax25Address> ?? hops.ToList();
        if (IsFloodPath(string.Join(",", list.Select(h => h.ToCallSsid()))))
        {
            return Array.Empty<Ax25Address>();
        }

        // Copied so the caller cannot change the input through the result.
        return list.ToList();
    }
}
