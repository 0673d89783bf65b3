/*
 * Serves map tiles from a disk cache or the network, and downloads whole regions into the cache
 * for offline use. Lookup decides from the offline mode and the cache whether a tile is a hit,
 * needs a fetch, or is unavailable. GetAsync, RequestFetch and DownloadRegionAsync all send
 * network work through FetchAndStoreAsync, which limits concurrency with a semaphore, tries each
 * URL in turn, writes successes to the cache and updates a shared backoff window. Consecutive
 * failures block the network for a growing number of seconds, and a successful download clears the
 * block. Region packs are guarded by one cancellation source held under a lock, and their progress
 * is saved to a JSON status file in the cache root so the next start can report an interrupted
 * run.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AprsControl.Core.Maps;

namespace AprsControl.Services
{
    /// <summary>
    /// Offline map tile service.
    /// Thread-safe for concurrent fetches.
    /// </summary>
    public sealed class OfflineMapService : IDisposable
    {
        /// <summary>
        /// Size of the semaphore below, so at most this many downloads through FetchAndStoreAsync
        /// run at once, counting single-tile fetches and region packs together.
        /// </summary>
        public const int MaxConcurrentDownloads = 2;

        private readonly TileDiskCache _cache;
        private readonly ITileDownloader _downloader;
        private readonly SemaphoreSlim _gate = new(MaxConcurrentDownloads, MaxConcurrentDownloads);
        private readonly string _statusPath;
        /// <summary>
        /// Holds the keys of tiles with a background fetch outstanding. The byte value is unused;
        /// the dictionary acts as a concurrent set so RequestFetch starts one fetch per key.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.Ordinal);
        private readonly object _backoffLock = new();
        private readonly object _packLock = new();
        /// <summary>
        /// Count of consecutive failed tile fetches, used by NoteFailure to grow the delay. It is
        /// read and written only under _backoffLock, together with _backoffUntilUtc.
        /// </summary>
        private int _failStreak;
        /// <summary>
        /// MinValue means no backoff; IsNetworkAllowed allows the network once the current UTC time
        /// reaches this value.
        /// </summary>
        private DateTime _backoffUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Non-null while a pack owns it or until that pack's finally block disposes it. Guarded by
        /// _packLock.
        /// </summary>
        private CancellationTokenSource? _packCts;
        private bool _disposed;

        public OfflineMapService(TileDiskCache cache, ITileDownloader downloader)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
            // The status file lives in the cache root, so the directory must exist before
            // SaveStatus or LoadStatus touch it.
            Directory.CreateDirectory(_cache.Root);
            _statusPath = Path.Combine(_cache.Root, "pack-status.json");
            LastPack = LoadStatus() ?? PackProgress.Idle();
            // A pack rewrites its status when it finishes or is cancelled, so a saved "running"
            // means the process stopped mid-pack. The rewrite happens only in memory; the file
            // keeps "running" until the next save.
            if (LastPack.Status == "running")
            {
                LastPack = LastPack with
                {
                    Status = "interrupted",
                    Message = "Last download was interrupted. Click Download to resume (already-saved tiles are skipped)."
                };
            }
        }

        public static OfflineMapService CreateDefault()
            => new(TileDiskCache.Default, new HttpTileDownloader());

        public MapOfflineMode Mode { get; set; }
        public TileDiskCache Cache => _cache;
        public PackProgress LastPack { get; private set; }

        public bool IsPackRunning
        {
            get
            {
                lock (_packLock)
                {
                    var c = _packCts;
                    // A source that has been cancelled but not yet disposed counts as not running,
                    // so a new pack may start right after CancelPack.
                    return c is not null && !c.IsCancellationRequested;
                }
            }
        }

        public bool IsNetworkAllowed
        {
            get
            {
                // Offline-only refuses the network whatever the backoff state.
                if (Mode == MapOfflineMode.OfflineOnly)
                    return false;

                lock (_backoffLock)
                    return DateTime.UtcNow >= _backoffUntilUtc;
            }
        }

        public TimeSpan BackoffRemaining
        {
            get
            {
                lock (_backoffLock)
                {
                    var left = _backoffUntilUtc - DateTime.UtcNow;
                    // Once the backoff has passed, the difference is negative and is clamped to
                    // zero.
                    return left < TimeSpan.Zero ? TimeSpan.Zero : left;
                }
            }
        }

        /// <summary>
        /// Any mode other than OnlineOnly reads the cache first. OnlineOnly skips the cache, so
        /// with the network allowed it returns Fetch even for a tile that is on disk.
        /// </summary>
        public TileLookup Lookup(string provider, int z, int x, int y)
        {
            // A blank provider becomes "std", the same name region packs use, so their cached
            // tiles are found.
            provider = string.IsNullOrWhiteSpace(provider) ? "std" : provider;

            if (Mode != MapOfflineMode.OnlineOnly && _cache.TryRead(provider, z, x, y, out var cached))
                return TileLookup.Hit(cached);

            if (!IsNetworkAllowed)
            {
                // Online-only skipped the cache; fall back to it while the network is backing off.
                if (Mode == MapOfflineMode.OnlineOnly && _cache.TryRead(provider, z, x, y, out cached))
                    return TileLookup.Hit(cached);

                return TileLookup.Offline();
            }

            // Fetch tells the caller to download the tile itself, through GetAsync or
            // RequestFetch.
            return TileLookup.Fetch();
        }

        /// <summary>Awaitable single-tile lookup. Never throws on network errors.</summary>
        public async Task<TileLookup> GetAsync(string provider, int z, int x, int y, CancellationToken ct = default)
        {
            var look = Lookup(provider, z, x, y);
            // Cache hits and offline results need no network work and are returned as they are.
            if (look.Kind != TileLookupKind.MissFetch)
                return look;

            var bytes = await FetchAndStoreAsync(provider, z, x, y, ct).ConfigureAwait(false);
            // A null from FetchAndStoreAsync covers backoff, offline mode and every URL failing;
            // all of these are reported as Offline.
            return bytes is null ? TileLookup.Offline() : TileLookup.Hit(bytes);
        }

        /// <summary>
        /// Fire-and-forget fetch.
        /// De-duplicates per tile key and calls back with bytes-or-null.
        /// </summary>
        public void RequestFetch(string provider, int z, int x, int y, Action<byte[]?> onComplete)
        {
            // When the network is blocked, the callback runs at once on the caller's thread.
            if (!IsNetworkAllowed)
            {
                onComplete(null);
                return;
            }

            var key = new TileRef(provider, z, x, y).Key;
            // A second request for a tile already in flight returns without calling its
            // onComplete; only the first caller's callback fires.
            if (!_inFlight.TryAdd(key, 0))
                return;

            // The task is discarded because FetchBackgroundAsync catches every exception and
            // always reports through the callback.
            _ = FetchBackgroundAsync(provider, z, x, y, key, onComplete);
        }

        public long CacheBytes() => _cache.BytesUsed();

        public void ClearCache()
        {
            // Clearing is refused mid-pack because the running pack would keep writing tiles and
            // status into the cache.
            if (IsPackRunning)
                throw new InvalidOperationException("Cannot clear the cache while a region pack is downloading.");
            _cache.Clear();
            LastPack = PackProgress.Idle();
            TryDeleteStatus();
        }

        public TileSetPlan EstimateAround(double lat, double lon, double radiusKm, int minZoom, int maxZoom)
            => TileMath.PlanRadius(lat, lon, radiusKm, minZoom, maxZoom);

        /// <summary>
        /// Download every tile covering the bounding box around a point. Resumable: tiles already on disk are skipped.
        /// Report progress via <paramref name="progress"/>. Only one pack may run at a time.
        /// </summary>
        public async Task<PackProgress> DownloadRegionAsync(
            double lat,
            double lon,
            double radiusKm,
            int minZoom,
            int maxZoom,
            IProgress<PackProgress>? progress = null,
            CancellationToken ct = default)
        {
            if (Mode == MapOfflineMode.OfflineOnly)
            {
                var refused = PackProgress.Idle() with
                {
                    Status = "blocked",
                    Message = "Switch to Auto (or Online) to download a region. Offline-only never uses the network."
                };
                LastPack = refused;
                progress?.Report(refused);
                return refused;
            }

            var plan = TileMath.PlanRadius(lat, lon, radiusKm, minZoom, maxZoom);
            // The plan is refused before any network use; the status is saved so the reason still
            // shows after a restart.
            if (plan.ExceedsSafetyCap)
            {
                var capped = new PackProgress(
                    Status: "refused",
                    Done: 0,
                    Total: (int)Math.Min(plan.TileCount, int.MaxValue),
                    Failed: 0,
                    SkippedCached: 0,
                    Lat: lat,
                    Lon: lon,
                    RadiusKm: radiusKm,
                    MinZoom: plan.MinZoom,
                    MaxZoom: plan.MaxZoom,
                    Message: $"This region is {plan.TileCount:N0} tiles (cap {plan.SafetyCap:N0}). Shrink the radius or max zoom.");
                LastPack = capped;
                SaveStatus(capped);
                progress?.Report(capped);
                return capped;
            }

            // Packs always use the "std" provider, but if TileUrlTemplate is set, TileUrls sends
            // every fetch to that template instead.
            var tiles = TileMath.Enumerate(plan, "std");
            CancellationTokenSource linked;
            lock (_packLock)
            {
                // The check and the replacement share one lock, so two concurrent calls cannot
                // both start a pack.
                if (_packCts is not null && !_packCts.IsCancellationRequested)
                    throw new InvalidOperationException("A region pack is already running.");
                // A previous source that was cancelled but not yet disposed is disposed here
                // before it is replaced.
                _packCts?.Dispose();
                _packCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked = _packCts;
            }

            var total = tiles.Count;
            var done = 0;
            var failed = 0;
            var skipped = 0;
            var current = new PackProgress(
                Status: "running",
                Done: 0,
                Total: total,
                Failed: 0,
                SkippedCached: 0,
                Lat: lat,
                Lon: lon,
                RadiusKm: radiusKm,
                MinZoom: plan.MinZoom,
                MaxZoom: plan.MaxZoom);
            LastPack = current;
            SaveStatus(current);
            progress?.Report(current);

            try
            {
                foreach (var t in tiles)
                {
                    // Cancellation is checked before each tile, so CancelPack stops the loop at
                    // the next tile or inside the current fetch.
                    linked.Token.ThrowIfCancellationRequested();
                    if (_cache.Exists(t))
                    {
                        skipped++;
                        done++;
                        // Skipped tiles report every 25 and fetched tiles every 5, and the last
                        // tile always reports. Example: with 30 tiles all cached, reports go out
                        // at 25 and 30.
                        if (done % 25 == 0 || done == total)
                            Report(ref current, done, total, failed, skipped, lat, lon, radiusKm, plan, progress, "running");
                        continue;
                    }

                    var bytes = await FetchAndStoreAsync(t.Provider, t.Z, t.X, t.Y, linked.Token).ConfigureAwait(false);
                    if (bytes is null)
                        failed++;
                    done++;
                    if (done % 5 == 0 || done == total)
                        Report(ref current, done, total, failed, skipped, lat, lon, radiusKm, plan, progress, "running");
                }

                // "failed" only when every tile that needed fetching failed. Example: total 100,
                // skipped 40, failed 60 gives "failed"; failed 59 gives "complete" with the
                // missing-tiles message. With nothing to fetch and no failures, the result is
                // "complete".
                var status = failed > 0 && failed == (total - skipped) ? "failed" : "complete";
                var msg = status == "complete"
                    ? (failed == 0
                        ? $"Saved {done - skipped:N0} tiles ({skipped:N0} already cached)."
                        : $"Saved with {failed:N0} missing tiles. Re-run to retry.")
                    : "Every fetch failed. Check internet and OSM tile access.";
                current = current with { Status = status, Done = done, Failed = failed, SkippedCached = skipped, Message = msg };
                LastPack = current;
                SaveStatus(current);
                progress?.Report(current);
                return current;
            }
            catch (OperationCanceledException)
            {
                current = current with
                {
                    Status = "cancelled",
                    Done = done,
                    Failed = failed,
                    SkippedCached = skipped,
                    Message = "Cancelled. Already-saved tiles stay on disk — re-run to resume."
                };
                LastPack = current;
                SaveStatus(current);
                progress?.Report(current);
                return current;
            }
            finally
            {
                lock (_packLock)
                {
                    // After CancelPack a new pack can install its own source before this finally
                    // runs; the reference check keeps this pack from disposing the newer one.
                    if (ReferenceEquals(_packCts, linked))
                    {
                        _packCts.Dispose();
                        _packCts = null;
                    }
                }
            }
        }

        /// <summary>Region pack from the tile source <paramref name="urlTemplate"/>, which becomes the tile source for every fetch.</summary>
        public Task<PackProgress> PackRegionAsync(double lat, double lon, int radiusKm, int minZoom, int maxZoom,
            string urlTemplate, IProgress<PackProgress>? progress = null, CancellationToken ct = default)
        {
            // The template is static, so it changes the tile source for every instance and every
            // later fetch, not just this pack.
            TileUrlTemplate = urlTemplate;
            return DownloadRegionAsync(lat, lon, radiusKm, minZoom, maxZoom, progress, ct);
        }

        public void CancelPack()
        {
            lock (_packLock)
            {
                // Only cancels; disposing the source is left to the pack's finally block.
                _packCts?.Cancel();
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // The pack is cancelled before the semaphore is disposed.
            CancelPack();
            _gate.Dispose();
            (_downloader as IDisposable)?.Dispose();
        }

        private async Task FetchBackgroundAsync(string provider, int z, int x, int y, string key, Action<byte[]?> onComplete)
        {
            try
            {
                // Background fetches take no token, so they cannot be cancelled, and they run
                // until every URL has been tried.
                var bytes = await FetchAndStoreAsync(provider, z, x, y, CancellationToken.None).ConfigureAwait(false);
                onComplete(bytes);
            }
            catch
            {
                onComplete(null);
            }
            finally
            {
                // The key is removed in finally, so a later RequestFetch can retry the tile even
                // after a failure.
                _inFlight.TryRemove(key, out _);
            }
        }

        /// <summary>One disk write, one network round-trip attempt on each mirror URL.</summary>
        private async Task<byte[]?> FetchAndStoreAsync(string provider, int z, int x, int y, CancellationToken ct)
        {
            // Checked again here because a backoff may have started after the caller's own check.
            if (!IsNetworkAllowed)
                return null;

            // The wait honours ct; a cancelled wait throws before the try, so Release runs only
            // after the slot was actually taken.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                byte[]? bytes = null;
                foreach (var url in TileUrls(provider, z, x, y))
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        bytes = await _downloader.DownloadAsync(url, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation propagates to the caller; any other exception turns into
                        // null and the next URL is tried.
                        throw;
                    }
                    catch
                    {
                        bytes = null;
                    }
                    if (bytes is not null)
                        break;
                }

                if (bytes is null)
                {
                    // Counted once per tile, after all URLs have failed, not once per URL.
                    NoteFailure();
                    return null;
                }

                NoteSuccess();
                try
                {
                    // A failed cache write is not counted as a failure; the backoff has already
                    // been cleared by NoteSuccess.
                    _cache.Write(provider, z, x, y, bytes);
                }
                catch
                {
                    // fall through; return the bytes so the UI can still paint
                }

                return bytes;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>Tile server URL with {z}/{x}/{y} used for every provider when set (setting map.tile_url).</summary>
        public static string? TileUrlTemplate { get; set; }

        public static IEnumerable<string> TileUrls(string provider, int z, int x, int y)
        {
            if (!string.IsNullOrWhiteSpace(TileUrlTemplate))
            {
                // Only the {z}, {x} and {y} placeholders are substituted, and no other URL is
                // tried.
                yield return TileUrlTemplate.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
                yield break;
            }

            if (provider == "sat")
            {
                // This service's path takes y before x.
                yield return $"https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}";
                yield break;
            }

            // The two OpenStreetMap URLs are tried in this order; the second is used only if the
            // first throws or returns null.
            yield return $"https://tile.openstreetmap.org/{z}/{x}/{y}.png";
            yield return $"https://a.tile.openstreetmap.org/{z}/{x}/{y}.png";
        }

        private void NoteSuccess()
        {
            lock (_backoffLock)
            {
                _failStreak = 0;
                _backoffUntilUtc = DateTime.MinValue;
            }
        }

        private void NoteFailure()
        {
            lock (_backoffLock)
            {
                _failStreak++;
                // The delay doubles from 15 seconds with the shift capped at 4: streak 1 gives 15,
                // 2 gives 30, 3 gives 60, 4 gives 120, and 5 or more give 240.
                var backoff = Math.Min(300, 15 * (1 << Math.Min(_failStreak - 1, 4)));
                _backoffUntilUtc = DateTime.UtcNow.AddSeconds(backoff);
            }
        }

        private void Report(
            ref PackProgress current,
            int done,
            int total,
            int failed,
            int skipped,
            double lat,
            double lon,
            double radiusKm,
            TileSetPlan plan,
            IProgress<PackProgress>? progress,
            string status)
        {
            // The record is rebuilt without a Message, so progress reports carry no message until
            // the final status sets one.
            current = new PackProgress(
                Status: status,
                Done: done,
                Total: total,
                Failed: failed,
                SkippedCached: skipped,
                Lat: lat,
                Lon: lon,
                RadiusKm: radiusKm,
                MinZoom: plan.MinZoom,
                MaxZoom: plan.MaxZoom);
            LastPack = current;
            // Every multiple of 50 is also a multiple of 5 and 25, so both loop paths report
            // there, and the status file is saved about every 50 tiles and at the end.
            if (done % 50 == 0 || done == total)
                SaveStatus(current);
            progress?.Report(current);
        }

        private void SaveStatus(PackProgress p)
        {
            try
            {
                var json = JsonSerializer.Serialize(p);
                // Each save overwrites the whole file with the latest snapshot.
                File.WriteAllText(_statusPath, json);
            }
            catch
            {
                // status file is advisory only
            }
        }

        private PackProgress? LoadStatus()
        {
            try
            {
                if (!File.Exists(_statusPath))
                    return null;

                // A missing, unreadable or malformed file yields null, and the constructor falls
                // back to PackProgress.Idle().
                return JsonSerializer.Deserialize<PackProgress>(File.ReadAllText(_statusPath));
            }
            catch
            {
                return null;
            }
        }

        private void TryDeleteStatus()
        {
            try
            {
                // Called after the cache is cleared, so the next start finds no status and begins
                // idle.
                if (File.Exists(_statusPath))
                    File.Delete(_statusPath);
            }
            catch
            {
                // advisory file
            }
        }
    }
}
