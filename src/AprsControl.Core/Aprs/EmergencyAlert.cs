namespace AprsControl.Core.Aprs;

/// <summary>
/// An EMERGENCY alert — a station transmitting the APRS emergency symbol
/// (alternate table '\', code '!').
/// </summary>
public sealed record EmergencyAlert(
    string Callsign,
    double? Latitude,
    double? Longitude,
    string Text,
    DateTime WhenUtc);
