/*
 * Holds a callsign paired with a fixed latitude and longitude.
 */
namespace AprsControl.Services;

public sealed record FixedQth(string Callsign, double Lat, double Lon);
