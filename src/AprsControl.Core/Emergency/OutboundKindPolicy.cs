using AprsControl.Core.Docs;

namespace AprsControl.Core.Emergency;

/// <summary>How an outbound form may travel.</summary>
public enum OutboundTransportKind
{
    /// <summary>Follows the peer's file route (learned, manual or local hops); flood paths are refused.</summary>
    RouteAwareRf,
    /// <summary>Local RF only: no digipeaters, no APRS-IS.</summary>
    LocalRfOnly,
    /// <summary>Too large for a routed file; goes out only on a direct lane the operator confirms.</summary>
    RequiresDirectLane,
}

/// <summary>Kind of a line in the send-status log.</summary>
public enum SendStatusKind
{
    Transport,
    Progress,
    Result,
}

public static class OutboundKindPolicy
{
    /// <summary>
    /// ICS and radiogram forms follow the peer's file route; list packs need a direct lane; any
    /// other kind stays on local RF.
    /// </summary>
    public static OutboundTransportKind Classify(string formKind)
    {
        var kind = (formKind ?? "").Trim();
        if (IerForm.IsKind(kind) || TacticalBundle.IsMailboxKind(kind))
            return OutboundTransportKind.RouteAwareRf;
        return kind.Equals(TacticalBundle.ListKind, StringComparison.OrdinalIgnoreCase)
            ? OutboundTransportKind.RequiresDirectLane
            : OutboundTransportKind.LocalRfOnly;
    }
}
