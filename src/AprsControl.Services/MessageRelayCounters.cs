namespace AprsControl.Services;

/// <summary>
/// Message-relay counters.
/// </summary>
public sealed record MessageRelayCounters(
    long RfToIsSent,
    long IsToRfSent,
    long QueuedTotal,
    long Dropped,
    int PendingRfToIs,
    string LastDrop = "",
    // Callsigns heard over RF.
    IReadOnlyList<string>? HeardRf = null);
