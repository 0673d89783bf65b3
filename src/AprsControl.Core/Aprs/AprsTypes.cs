namespace AprsControl.Core.Aprs;

/// <summary>A bulletin/NWS group offered for one-click subscription, with the key of its label.</summary>
public sealed record SuggestedAprsGroup(string Name, string HintKey);

/// <summary>How much APRS-IS traffic the station asks for (setting aprsis.filter_scope).</summary>
public enum AprsIsReceiveScope
{
    City,
    Messenger,
    Country,
    Continent,
    World,
}

/// <summary>The Mic-E message code carried in the first three destination characters.</summary>
public enum MicEMessageType
{
    Emergency,
    Priority,
    Special,
    Committed,
    Returning,
    InService,
    EnRoute,
    OffDuty,
    Custom0,
    Custom1,
    Custom2,
    Custom3,
    Custom4,
    Custom5,
    Custom6,
    Unknown,
}

/// <summary>The NMEA sentence a GPS reading came from.</summary>
public enum NmeaSentenceKind
{
    Rmc,
    Gga,
}

/// <summary>Automatic position beaconing mode (setting beacon.tracker_mode).</summary>
public enum TrackerMode
{
    Off,
    Fixed,
    Smart,
}
