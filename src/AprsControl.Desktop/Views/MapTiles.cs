// Core Map Tiles + Offline-Persistence
// Overview: https://en.wikipedia.org/wiki/Map_tile_services
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace AprsControl.Desktop.Views;

public static class MapTiles
{
    // Standard OSM Tile
    public const int TileSize = 256;

    public const int MinZoom = 3;
    public const int MaxZoom = 18;

    private static readonly ConcurrentDictionary<string, Bitmap> Mem = new();

    private static AprsControl.Services.OfflineMapService _maps;

    // The host (App.axaml.cs) passes in the shared map hub — so cache and
    // source/online settings are the same everywhere. Without a host it falls
    // back to its own instance at the default path.
    public static void Attach(AprsControl.Services.OfflineMapService maps)
    {
        _maps = maps ?? throw new ArgumentNullException(nameof(maps));
        // Tile server set in map.tile_url (see SetBackdrop); unset = the built-in servers.
        AprsControl.Services.OfflineMapService.TileUrlTemplate = App.Services?.Hub.Settings.Get("map.tile_url");
    }

    public static AprsControl.Services.OfflineMapService Maps =>
        _maps ??= AprsControl.Services.OfflineMapService.CreateDefault();

    // Memory holds one decoded bitmap per tile — with a lot of zoom/pan that
    // grows very large very fast. The tile cache lives on disk (TileCache): when
    // memory gets tight, clear here first as well and read again from there, rather than
    // forcing the OS to kill the app over its memory.
    public static void ClearMemory() => Mem.Clear();

    // Tile sources the offline pack can take: the built-in servers and the one set in map.tile_url.
    public static IReadOnlyList<(string Name, string Url)> ListProviders()
    {
        var list = new List<(string Name, string Url)>
        {
            ("std", "https://tile.openstreetmap.org/{z}/{x}/{y}.png"),
            ("sat", "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}"),
        };
        if (AprsControl.Services.OfflineMapService.TileUrlTemplate is { Length: > 0 } custom && list.All(p => p.Url != custom))
            list.Add(("custom", custom));
        return list;
    }

    // The chosen source serves every map tile from now on (kept in map.tile_url); decoded tiles of
    // the old source are dropped.
    public static void SetBackdrop(string url)
    {
        AprsControl.Services.OfflineMapService.TileUrlTemplate = url;
        App.Services.Hub.Settings.Set("map.tile_url", url);
        ClearMemory();
    }

    public static double LonToX(double lon, int z) =>
        AprsControl.Core.Maps.TileMath.LonToX(lon, z);

    public static double LatToY(double lat, int z) =>
        AprsControl.Core.Maps.TileMath.LatToY(lat, z);

    public static double XToLon(double x, int z) =>
        AprsControl.Core.Maps.TileMath.XToLon(x, z);

    public static double YToLat(double y, int z) =>
        AprsControl.Core.Maps.TileMath.YToLat(y, z);

    // Tile request: memory → disk cache → online (debounced) — only on demand.
    // Every public caller has an onLoaded callback here: fires in UI thread as soon
    // as tile arrives; caller refetches next frame via InvalidateVisual — non-blocking.
    public static Bitmap? Get(string layer, int z, int x, int y, Action onLoaded)
    {
        // The key includes the layer, so the same z/x/y in two layers caches two separate bitmaps,
        // e.g. "osm/12/2200/1343".
        string key = layer + "/" + z + "/" + x + "/" + y;
        if (Mem.TryGetValue(key, out var bitmap))
        {
            return bitmap;
        }

        // A cache Hit with empty bytes is treated like a miss: it skips decoding and falls through
        // to the Offline check and then to an online fetch.
        var hit = Maps.Lookup(layer, z, x, y);
        if (hit.Kind == AprsControl.Services.TileLookupKind.Hit &&
            hit.Bytes is { Length: > 0 })
        {
            try
            {
                // Caution: use ctor(Stream) — NEVER LoadFrom(path).
                // LoadFrom makes Avalonia memory-map the file, holding a sharing handle
                // even after Dispose. Once MapsTilesPath() gets deleted (e.g.
                // CancelPrefetch collects *.png→*.tile), File.Delete hits the sharing
                // violation. Stream + MemoryStream releases the handle after construction.
                using var ms = new MemoryStream(hit.Bytes, writable: false);
                var bmp = new Bitmap(ms);
                // Once decoded, the bitmap stays in Mem until ClearMemory; there is no per-entry
                // eviction here.
                Mem[key] = bmp;
                return bmp;
            }
            catch
            {
                // Corrupt file on disk → ignore, and (re)fetch from online.
                Maps.Cache.Delete(layer, z, x, y);
            }
        }

        // Airplane mode: counts as a known "no map here".
        if (hit.Kind == AprsControl.Services.TileLookupKind.Offline)
        {
            // The placeholder is never stored in Mem, so after returning online the next Get for
            // this key goes back through Lookup.
            return OfflinePlaceholder();
        }

        // Online tile (throttled) — callbacks fire in UI thread.
        Maps.RequestFetch(layer, z, x, y, bytes =>
        {
            if (bytes != null && bytes.Length > 0)
            {
                try
                {
                    using var ms = new MemoryStream(bytes, writable: false);
                    Mem[key] = new Bitmap(ms);
                }
                catch
                {
                    /* corrupt tile bytes — skip caching here (blank tile) */
                }
            }
            // onLoaded runs even when the bytes were empty or failed to decode, so the caller
            // repaints either way. That repaint calls Get again, which goes back through the cache
            // lookup and may queue another fetch.
            onLoaded();
        });
        // Null means "not yet": the caller draws nothing for this tile until onLoaded fires, and
        // the next Get then returns the bitmap from Mem.
        return null;
    }

    // Honest offline placeholder: instead of a blank tile ("forever loading?") a subtle
    // tile with a text marker — on air/offline with only partial cache.
    //
    // CACHED PER LANGUAGE: render+encode once per language and process (same image for
    // every tile, many per repaint — re-rendering would be wasteful). Language is checked
    // on each call against the cache, so a changed language shows the new text.
    private static Bitmap? _offlinePlaceholder;
    private static string? _offlinePlaceholderLanguage;

    public static Bitmap OfflinePlaceholder()
    {
        // Determine the current language once per call; re-render only when it changed.
        var language = OfflinePlaceholderLanguage();
        // The cached image is reused only while the language matches; a change rebuilds it on the
        // next call. The earlier bitmap is dropped without Dispose.
        if (_offlinePlaceholder is not null &&
            _offlinePlaceholderLanguage == language)
        {
            return _offlinePlaceholder;
        }
        _offlinePlaceholderLanguage = language;
        _offlinePlaceholder = RenderOfflinePlaceholder();
        return _offlinePlaceholder;
    }

    private static string OfflinePlaceholderLanguage()
    {
        // If the localizer cannot be reached (for example before App.Services exists), the
        // invariant culture name is used as the cache key.
        try { return App.Services.Localizer.EffectiveLanguage; }
        catch { return System.Globalization.CultureInfo.InvariantCulture.Name; }
    }

    private static Bitmap RenderOfflinePlaceholder()
    {
        var tile = new RenderTargetBitmap(new PixelSize(TileSize, TileSize));
        // The dark fill plus a 1px line on the top and left edges draw a faint grid when
        // placeholder tiles sit next to each other.
        using (var ctx = tile.CreateDrawingContext(true))
        {
            ctx.FillRectangle(new SolidColorBrush(Color.Parse("#2A3544")),
                new Rect(0, 0, TileSize, TileSize));
            var pen = new Pen(new SolidColorBrush(Color.Parse("#3A4554")), 1);
            ctx.DrawLine(pen, new Point(0, 0), new Point(TileSize, 0));
            ctx.DrawLine(pen, new Point(0, 0), new Point(0, TileSize));
            var label = new FormattedText(
                OfflinePlaceholderText(),
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI", FontStyle.Normal, FontWeight.Normal,
                             FontStretch.Normal),
                16,
                new SolidColorBrush(Color.Parse("#8A9BB0")));
            // The label is centered using its measured size, so longer translations stay centered
            // at the 16px font size.
            ctx.DrawText(label, new Point(
                (TileSize - label.Width) / 2,
                (TileSize - label.Height) / 2));
        }
        return tile;
    }

    private static string OfflinePlaceholderText()
    {
        // If the lookup throws, the fixed text "offline" is shown instead.
        try { return App.Tr("Map.Tile.Offline"); }
        catch { return "offline"; }
    }
}
