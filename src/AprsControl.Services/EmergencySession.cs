using AprsControl.Core.Emergency;

namespace AprsControl.Services;

/// <summary>Snapshot of the Emergency view handed between its docked and floating copies.</summary>
public sealed record EmergencySessionState(
    string MailboxFolder,
    string? SelectedPackId,
    bool Composing,
    string FormCode,
    string Incident,
    string To,
    string From,
    string Subject,
    string Body,
    string Reply,
    string Approved,
    string? DocumentFileName,
    byte[]? DocumentContent,
    int TabIndex)
{
    public Ics213Form ToForm() => new()
    {
        Code = FormCode,
        IncidentName = Incident,
        To = To,
        From = From,
        Subject = Subject,
        Message = Body,
        Reply = Reply,
        ApprovedBy = Approved,
    };
}

public static class EmergencyDocking
{
    /// <summary>Copy that shares no mutable state (the document bytes) with the original.</summary>
    public static EmergencySessionState CopySession(EmergencySessionState state) =>
        state with { DocumentContent = state.DocumentContent?.ToArray() };

    /// <summary>Closing the floating window docks it instead, except during app shutdown.</summary>
    public static bool ShouldCancelFloatClose(bool allowClose) => !allowClose;
}

public static class MapDocking
{
    /// <summary>Closing the floating map docks it instead, except during app shutdown.</summary>
    public static bool ShouldCancelFloatClose(bool allowClose) => !allowClose;
}

/// <summary>OpenStreetMap Nominatim usage policy: requests name the application and a contact.</summary>
public static class NominatimService
{
    public const string ApplicationContact = "AprsControl";
}
