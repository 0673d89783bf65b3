/*
 * Immutable position snapshot: coordinates, speed, optional course, altitude and satellite count,
 * plus a UTC timestamp.
 */
using System;

namespace AprsControl.Core.Aprs;

public readonly record struct GpsFix(
    bool HasFix,
    double Latitude,
    double Longitude,
    double SpeedKmh,
    double? CourseDeg,
    double? AltitudeMeters,
    int? Satellites,
    DateTimeOffset UtcTimestamp);
