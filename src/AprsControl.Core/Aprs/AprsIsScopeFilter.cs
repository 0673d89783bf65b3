/*
 * Turns a stored receive-scope setting into an APRS-IS server filter string, and applies the same
 * scope locally to decide whether a heard packet is shown. Parse and ToSetting convert between
 * setting text and the scope enum. BuildUserFilter picks a filter for each scope, and Compose
 * passes it to MessengerUniverse to build the full line. Country and continent scopes use the
 * region of the own callsign when CallsignRegions resolves it; otherwise they use a distance range
 * around the given position. MatchesHeard mirrors that choice on the receive side, measuring
 * great-circle distance from the QTH, and no method keeps state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AprsControl.Core.Aprs;

public static class AprsIsScopeFilter
{
    public const string SettingKey = "aprsis.filter_scope";
    public const string DefaultSetting = "city";

    /// <summary>
    /// Radii in kilometres. City always uses CityKm, while the other two apply only when the
    /// callsign's region cannot be resolved.
    /// </summary>
    public const int CityKm = 80;
    public const int CountryFallbackKm = 1000;
    public const int ContinentFallbackKm = 4500;

    /// <summary>
    /// Input is trimmed and lowercased, so " World " gives World, while null, empty or unknown text
    /// such as "xyz" falls back to City.
    /// </summary>
    public static AprsIsReceiveScope Parse(string? value) =>
        (value ?? "").Trim().ToLowerInvariant() switch
        {
            "messenger" => AprsIsReceiveScope.Messenger,
            "country" => AprsIsReceiveScope.Country,
            "continent" => AprsIsReceiveScope.Continent,
            "world" => AprsIsReceiveScope.World,
            _ => AprsIsReceiveScope.City,
        };

    /// <summary>
    /// Only Continent and World count as high volume, and Country does not.
    /// </summary>
    public static bool IsHighVolume(AprsIsReceiveScope scope) =>
        scope is AprsIsReceiveScope.Continent or AprsIsReceiveScope.World;

    /// <summary>
    /// City and any unnamed enum value map to DefaultSetting, so Parse(ToSetting(s)) gives back s
    /// for all five named scopes.
    /// </summary>
    public static string ToSetting(AprsIsReceiveScope scope) =>
        scope switch
        {
            AprsIsReceiveScope.Messenger => "messenger",
            AprsIsReceiveScope.Country => "country",
            AprsIsReceiveScope.Continent => "continent",
            AprsIsReceiveScope.World => "world",
            _ => DefaultSetting,
        };

    public static string BuildUserFilter(
        AprsIsReceiveScope scope,
        double? latitude,
        double? longitude,
        string callsign)
    {
        // Messenger adds no user filter, World uses "t/p", and City or any unnamed value gets an
        // 80 km range.
        return scope switch
        {
            AprsIsReceiveScope.Messenger => "",
            AprsIsReceiveScope.World => "t/p",
            AprsIsReceiveScope.Country => CountryFilter(latitude, longitude, callsign),
            AprsIsReceiveScope.Continent => ContinentFilter(latitude, longitude, callsign),
            _ => Range(latitude, longitude, CityKm),
        };
    }

    /// <summary>Full APRS-IS filter line.</summary>
    public static string Compose(
        AprsIsReceiveScope scope,
        double? latitude,
        double? longitude,
        string callsign,
        bool globalMessages = false,
        IReadOnlyList<string>? relayPrefixes = null,
        IReadOnlyList<string>? joinedGroups = null)
    {
        // The user filter is built first, and MessengerUniverse decides how it combines with the
        // messaging options.
        var user = BuildUserFilter(scope, latitude, longitude, callsign);
        return MessengerUniverse.ComposeAprsIsFilter(
            user,
            callsign,
            globalMessages,
            relayPrefixes,
            joinedGroups);
    }

    private static string CountryFilter(double? lat, double? lon, string callsign)
    {
        if (CallsignRegions.TryResolve(callsign, out var region))
        {
            // The country area filter and the region's prefix filter are joined by a space, and
            // Join drops the prefix part when it is empty.
            return Join(region.Country.ToAreaFilter(), region.PrefixFilter);
        }

        // Call's region unknown: fall back to a wide range.
        return Range(lat, lon, CountryFallbackKm);
    }

    private static string ContinentFilter(double? lat, double? lon, string callsign)
    {
        if (CallsignRegions.TryResolve(callsign, out var region))
        {
            return region.Continent.ToAreaFilter();
        }

        return Range(lat, lon, ContinentFallbackKm);
    }

    internal static string Range(double? lat, double? lon, int km)
    {
        if (IsPlottable(lat, lon))
        {
            // The invariant culture keeps a dot as the decimal separator in any locale, and
            // "0.###" allows at most three decimals, so 52.52, 13.405 and 80 give
            // "r/52.52/13.405/80".
            return string.Create(
                CultureInfo.InvariantCulture,
                $"r/{lat!.Value:0.###}/{lon!.Value:0.###}/{km}");
        }

        // Without a plottable position the filter is "m/" plus the distance, for example "m/1000"
        // for the country fallback.
        return "m/" + km.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Both values must be present and inside ±90 latitude and ±180 longitude, and exactly 0,0 is
    /// rejected as unplottable.
    /// </summary>
    private static bool IsPlottable(double? lat, double? lon) =>
        lat is { } a && lon is { } b && !(a == 0 && b == 0)
        && a is >= -90 and <= 90 && b is >= -180 and <= 180;

    private static string Join(string first, string second) =>
        string.IsNullOrEmpty(second) ? first : first + " " + second;

    /// <summary>Whether a received APRS packet should appear in the heard list/map for this scope.</summary>
    public static bool MatchesHeard(
        AprsIsReceiveScope scope,
        string source,
        double? latitude,
        double? longitude,
        string? comment,
        string stationCallsign,
        double? qthLatitude,
        double? qthLongitude,
        string ownCallsign)
    {
        return scope switch
        {
            AprsIsReceiveScope.Messenger => EmsgPresence.IsMessengerPeer(comment),
            AprsIsReceiveScope.World => true,
            AprsIsReceiveScope.Country => InCountry(
                latitude, longitude, stationCallsign, ownCallsign, qthLatitude, qthLongitude),
            AprsIsReceiveScope.Continent => InContinent(
                latitude, longitude, ownCallsign, qthLatitude, qthLongitude),
            _ => InRangeOrUnknownQth(latitude, longitude, qthLatitude, qthLongitude, CityKm),
        };
    }

    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = ToRad(lat2 - lat1);
        var dl = ToRad(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
        // Haversine formula with a 6371 km radius, where Math.Min keeps the Asin argument at or
        // below 1 despite rounding. Points one degree of latitude apart come out at about 111.2
        // km.
        return 6371.0 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private static bool InCountry(
        double? lat,
        double? lon,
        string stationCallsign,
        string ownCallsign,
        double? qthLat,
        double? qthLon)
    {
        if (CallsignRegions.TryResolve(ownCallsign, out var region))
        {
            // A packet positioned inside the own country matches. Otherwise, including when it has
            // no position, the station's callsign is tested against the prefix filter.
            if (IsPlottable(lat, lon) && region.Country.Contains(lat!.Value, lon!.Value))
            {
                return true;
            }

            return MatchesPrefixFilter(stationCallsign, region.PrefixFilter);
        }

        return InRangeOrUnknownQth(lat, lon, qthLat, qthLon, CountryFallbackKm);
    }

    private static bool InContinent(
        double? lat,
        double? lon,
        string ownCallsign,
        double? qthLat,
        double? qthLon)
    {
        if (CallsignRegions.TryResolve(ownCallsign, out var region))
        {
            // With a known region, continent membership depends only on position, so an
            // unplottable packet is rejected.
            return IsPlottable(lat, lon) && region.Continent.Contains(lat!.Value, lon!.Value);
        }

        return InRangeOrUnknownQth(lat, lon, qthLat, qthLon, ContinentFallbackKm);
    }

    private static bool InRangeOrUnknownQth(
        double? lat,
        double? lon,
        double? qthLat,
        double? qthLon,
        int km)
    {
        // An unknown own QTH lets every packet through, because no distance can be measured. A
        // known QTH with an unplottable packet rejects that packet.
        if (!IsPlottable(qthLat, qthLon))
        {
            return true;
        }

        if (!IsPlottable(lat, lon))
        {
            return false;
        }

        return DistanceKm(qthLat!.Value, qthLon!.Value, lat!.Value, lon!.Value) <= km;
    }

    internal static bool MatchesPrefixFilter(string callsign, string? prefixFilter)
    {
        if (string.IsNullOrEmpty(prefixFilter) ||
            !prefixFilter.StartsWith("p/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Prefixes are compared with the base callsign from OwnStationIdentity, and an empty
        // result never matches.
        var baseCall = OwnStationIdentity.BaseCallsign(callsign);
        if (baseCall.Length == 0)
        {
            return false;
        }

        // The text after "p/" is split on '/', so "p/DL/DK" yields DL and DK, and a base call
        // starting with either, in any case, matches.
        var prefixes = prefixFilter[2..].Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var prefix in prefixes)
        {
            if (baseCall.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static double ToRad(double degrees) => degrees * Math.PI / 180.0;
}
