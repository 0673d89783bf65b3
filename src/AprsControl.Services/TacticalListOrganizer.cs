namespace AprsControl.Services;

/// <summary>
/// Splits tactical rows into stations with a live heartbeat first and the other
/// heard-station rows below.
/// </summary>
public static class TacticalListOrganizer
{
    /// <summary>
    /// Keeps input order within each section; every row lands in exactly one list, and empty input
    /// gives two empty lists.
    /// </summary>
    public static TacticalListSections Split(IEnumerable<TacticalStationRow> rows)
    {
        var liveHeartbeat = new List<TacticalStationRow>();
        var heard = new List<TacticalStationRow>();

        foreach (var row in rows)
        {
            if (row.HasLiveHeartbeat)
                liveHeartbeat.Add(row);
            else
                heard.Add(row);
        }

        return new(liveHeartbeat, heard);
    }
}

/// <summary>
/// The first list holds the live-heartbeat rows.
/// </summary>
public sealed record TacticalListSections(
    IReadOnlyList<TacticalStationRow> LiveHeartbeatStations,
    IReadOnlyList<TacticalStationRow> HeardStations);
