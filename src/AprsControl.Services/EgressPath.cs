namespace AprsControl.Services;

/// <summary>Which links an outgoing packet can take right now.</summary>
public enum EgressPath
{
    /// <summary>Neither the radio nor a verified APRS-IS login is up.</summary>
    None,
    /// <summary>Radio only.</summary>
    RfDirect,
    /// <summary>Radio (with its digipeater path) and APRS-IS.</summary>
    RfDigi,
    /// <summary>Verified APRS-IS only.</summary>
    AprsIs,
    /// <summary>APRS-IS only, because the destination was last heard there.</summary>
    PeerInternet,
    DigiRf = RfDigi,
}

public static class EgressCapacity
{
    /// <summary>The station-wide egress for the links that are up (APRS-IS counts only when verified).</summary>
    public static EgressPath From(bool radioUp, bool aprsIsVerified) => (radioUp, aprsIsVerified) switch
    {
        (true, true) => EgressPath.RfDigi,
        (true, false) => EgressPath.RfDirect,
        (false, true) => EgressPath.AprsIs,
        _ => EgressPath.None,
    };

    /// <summary>Catalog key of the short "Path: …" label.</summary>
    public static string LocalizationKey(EgressPath path) => path switch
    {
        EgressPath.RfDirect => "Lists.Egress.RfOnly",
        EgressPath.RfDigi => "Lists.Egress.Both",
        EgressPath.AprsIs or EgressPath.PeerInternet => "Lists.Egress.IsOnly",
        _ => "Lists.Egress.None",
    };
}
