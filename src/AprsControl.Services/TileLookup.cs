/*
 * Tile lookup results: only Hit carries bytes, the two misses carry null; ITileDownloader supplies
 * fetched bytes.
 */
namespace AprsControl.Services;

public readonly record struct TileLookup(TileLookupKind Kind, byte[]? Bytes)
{
    public static TileLookup Hit(byte[] bytes) => new(TileLookupKind.Hit, bytes);
    public static TileLookup Fetch() => new(TileLookupKind.MissFetch, null);
    public static TileLookup Offline() => new(TileLookupKind.MissOffline, null);
}

/// <summary>
/// Offline aliases MissOffline, so both compare equal.
/// </summary>
public enum TileLookupKind { Hit, MissFetch, MissOffline, Offline = MissOffline }

public interface ITileDownloader
{
    Task<byte[]?> DownloadAsync(string url, CancellationToken ct);
}
