/*
 * Immutable snapshot of a pack run: status, progress counts, the centre and radius covered, and
 * zoom range.
 */
namespace AprsControl.Services;

public sealed record PackProgress(
    string Status,
    int Done,
    int Total,
    int Failed,
    int SkippedCached,
    double Lat, double Lon, double RadiusKm,
    int MinZoom, int MaxZoom,
    string? Message = null)
{
    public static PackProgress Idle() =>
        new("idle", 0, 0, 0, 0, 0, 0, 0, 8, 15);
}
