namespace AprsControl.Services;

/// <summary>Station row shown on the Tactical tab list (RF + manual/display rows).</summary>
public sealed record TacticalStationRow(
    string Callsign,
    DateTime LastHeardUtc,
    string? SymbolTable,
    string? SymbolCode,
    string? PathCsv,
    string? HeartbeatStatus,
    bool IsContact,
    bool IsMessengerPeer = false,
    string Source = "RF")
{
    /// <summary>
    /// Null and "OFFLINE" both count as no live heartbeat; any other status is live.
    /// </summary>
    public bool HasLiveHeartbeat => HeartbeatStatus is not null && HeartbeatStatus != "OFFLINE";
}
