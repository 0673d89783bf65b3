namespace AprsControl.Core.Maps;

/// <summary>
/// Resolves which callsign's recent trail to draw. Hover wins for ephemeral peeks; click-pinned
/// selection is the durable fallback.
/// </summary>
public static class RouteOverlayPlanner
{
    public static string? Resolve(string? selectedCallsign, string? hoveredCallsign)
    {
        // Hover wins only when it is non-blank; a blank hover falls back to the pinned selection.
        var preferred = string.IsNullOrWhiteSpace(hoveredCallsign) ? selectedCallsign : hoveredCallsign;
        // Callsigns are normalised to trimmed upper case so the trail lookup ignores case.
        return string.IsNullOrWhiteSpace(preferred)
            ? null
            : preferred.Trim().ToUpperInvariant();
    }
}
