namespace AprsControl.Desktop.Views;

/// <summary>One suggestion row of <see cref="PeerContactPicker"/>.</summary>
public sealed class ContactPickerItem
{
    public string Callsign { get; init; } = "";
    public string? DisplayName { get; init; }

    /// <summary>Display form "Name (CALL)", or the bare callsign without a name.</summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(DisplayName) ? Callsign : $"{DisplayName} ({Callsign})";
}
