namespace AprsControl.Core.Rfl;

/// <summary>A reunion (RFL) incident event, row of rfl_events; "DFLT" is the general event.</summary>
public sealed class RflEvent
{
    public string EventId { get; set; } = "";
    public string Name { get; set; } = "";
    public string EventDate { get; set; } = "";
    public string Place { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
}

/// <summary>A SEEK/FOUND person record, row of rfl_registry.</summary>
public sealed class RflRegistry
{
    public string RecordId { get; set; } = "";
    public string EventId { get; set; } = "DFLT";
    public string CallsignOwner { get; set; } = "";
    public string Status { get; set; } = "SEEK";
    public string FullName { get; set; } = "";
    public int? Age { get; set; }
    public string Gender { get; set; } = "X";
    public string LocationName { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public bool IsLocal { get; set; }
}
