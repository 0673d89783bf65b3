namespace AprsControl.Services;

/// <summary>Live heartbeat row for dashboard panels (status / TH / route).</summary>
public sealed record HeartbeatStationInfo(
    string Callsign,
    string Status,
    DateTime LastHeardUtc,
    double? Lat,
    double? Lon,
    string? RoutePath,
    bool IsContact)
{
    /// <summary>Last path segment is known (empty string means direct).</summary>
    public bool RouteKnown => RoutePath is not null;

    /// <summary>
    /// True only for an empty path; null means the route is unknown, not direct.
    /// </summary>
    public bool RouteIsDirect => RoutePath == string.Empty;
}
