using AprsControl.Core.Maps;
using AprsControl.Services;
using AprsControl.Tests.Services;

namespace AprsControl.Tests.Map;

/// <summary>Tiles from stubs/tiles through the map.tile_url source: offline pack, cancel, resume, clear, server down.</summary>
public sealed class OfflineMapTests
{
    private static OfflineMapService NewService() =>
        new(new TileDiskCache(Directory.CreateTempSubdirectory("aprs-tiles-").FullName), new HttpTileDownloader());

    [Fact]
    public async Task OfflinePack_FillsCache_CancelResumes_ClearEmpties()
    {
        using var server = new Stub("tiles/tiles.py", "0");
        var line = await server.WaitLineAsync("listening on ");
        var url = $"http://127.0.0.1:{line[(line.LastIndexOf(':') + 1)..]}/{{z}}/{{x}}/{{y}}.png";
        using var maps = NewService();

        var cancelled = await maps.PackRegionAsync(4.6, -74.1, 3, 10, 13, url,
            new SyncProgress(p => { if (p.Status == "running" && p.Done >= 5) maps.CancelPack(); }));
        Assert.Equal("cancelled", cancelled.Status);
        Assert.True(cancelled.Done < cancelled.Total);

        var done = await maps.PackRegionAsync(4.6, -74.1, 3, 10, 13, url, null);
        Assert.Equal(("complete", 0, done.Total), (done.Status, done.Failed, done.Done));
        Assert.True(done.SkippedCached >= 5);
        var (x, y) = ((int)TileMath.LonToX(-74.1, 13), (int)TileMath.LatToY(4.6, 13));
        var hit = maps.Lookup("std", 13, x, y);
        Assert.Equal(TileLookupKind.Hit, hit.Kind);
        Assert.True(TileDiskCache.LooksLikeImage(hit.Bytes!));
        Assert.Contains(server.Lines, l => l == $"GET /13/{x}/{y}.png");
        Assert.True(maps.CacheBytes() > 0);

        maps.ClearCache();
        Assert.Equal(0, maps.CacheBytes());
        Assert.Equal(TileLookupKind.MissFetch, maps.Lookup("std", 13, x, y).Kind);
    }

    [Fact]
    public async Task TileServerDown_GivesOfflineTile()
    {
        OfflineMapService.TileUrlTemplate = "http://127.0.0.1:9/{z}/{x}/{y}.png";
        using var maps = NewService();

        Assert.Equal(TileLookupKind.Offline, (await maps.GetAsync("std", 5, 9, 15)).Kind);
        // The failure starts the network back-off: the next uncached tile is offline without a fetch.
        Assert.Equal(TileLookupKind.Offline, maps.Lookup("std", 5, 10, 15).Kind);
    }

    private sealed class SyncProgress(Action<PackProgress> report) : IProgress<PackProgress>
    {
        public void Report(PackProgress value) => report(value);
    }
}
