using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Runtime;
using MapSystem.DataStores.Abstractions;
using MapSystem.Rendering;
using MapSystem.Tiles.Archives;
using MapSystem.Tiles.Cache;
using MapSystem.Tiles.Diagnostics;
using MapSystem.Tiles.Mvt;

namespace MapSystem.Tiles;

/// <summary>
/// Serves one tile per request: cache first, then a shared produce task per tile key.
/// Archive-backed layers answer from the archive, dense point layers below the attribute zoom come
/// from a 4x4 block render, and all others use native or live MVT encoding.
/// </summary>
public sealed class TileService : ITileService
{
    private readonly ICatalog _catalog;
    private readonly IDataStoreFactory _dataStores;
    private readonly ITileCache _cache;
    private readonly TilesOptions _options;
    private readonly TileStats _stats;
    private readonly PointOverviewManager _overview;
    private readonly ILogger<TileService> _logger;

    /// <summary>
    /// Operational metrics facade for counting tile-hit/tile-miss.
    /// May be null when the host does not wire a MapSystemMetrics instance
    /// (tests, headless tools); all call sites are null-tolerant.
    /// </summary>
    private readonly MapSystemMetrics? _metrics;
    private const int MvtMetaPerAxis = 4; // 4x4 tile metatile

    /// <summary>
    /// Single-flight coalescing on the tile key: concurrent requests for the
    /// same tile share one produce task.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<byte[]>> _inFlight = new();

    /// <summary>
    /// One MVT block render per (workspace/layer, z, ox, oy) block — the
    /// coalescing unit for the metatile pull. _inFlight is keyed by TILE,
    /// so the distinct tile keys of one block would otherwise each launch
    /// their own block render. A request for another tile of the block
    /// shares the one in flight.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _mvtBlocks = new();

    /// <summary>
    /// One structured line per layer, the first time a request below the
    /// attribute zoom lands there, saying which path will serve it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _routeLogged = new();
    private readonly ConcurrentDictionary<string, IReadOnlyList<string>> _styleFields = new();

    /// <summary>
    /// Sealed tile archives opened once per path — every cache miss in an
    /// archive-backed layer reads the same pack, so the readers are shared
    /// across requests.
    /// </summary>
    private readonly ConcurrentDictionary<string, ITileArchive> _archives = new(
        StringComparer.OrdinalIgnoreCase);

    public TileService(
        ICatalog catalog,
        IDataStoreFactory dataStores,
        ITileCache cache,
        TileStats stats,
        IOptions<TilesOptions> options,
        PointOverviewManager overview,
        ILogger<TileService> logger,
        MapSystemMetrics? metrics = null)
    {
        _metrics = metrics;
        _catalog = catalog;
        _dataStores = dataStores;
        _cache = cache;
        _stats = stats;
        _options = options.Value;
        _overview = overview;
        _logger = logger;
    }

    public async Task<TileResult> GetTileAsync(TileRequest request, CancellationToken ct = default)
    {
        // Decline tiles outside the world-tile pyramid BEFORE any source work.
        if (!TileMatrix.IsValid(request.Z, request.X, request.Y))
        {
            return TileResult.Empty();
        }

        var resolved = _catalog.ResolveLayer(request.WorkspaceId, request.LayerId);
        if (resolved is null)
        {
            return TileResult.Empty();
        }

        var layerKey = $"{request.WorkspaceId}:{request.LayerId}";
        var sw = Stopwatch.StartNew();

        var cached = await _cache.GetAsync(request, ct);
        if (cached is not null)
        {
            _stats.Record(layerKey, hit: true, ms: sw.Elapsed.TotalMilliseconds);
            _metrics?.TileServed(hit: true);
            return new TileResult(cached, "application/vnd.mapbox-vector-tile", FromCache: true,
                sw.Elapsed.TotalMilliseconds, TileGzip.IsGzip(cached) ? "gzip" : null);
        }

        _metrics?.TileServed(hit: false);

        var key = request.ToString();
        // The produce task is bound to no caller's token, so a cancel by one caller cannot
        // end the render shared by the others; each caller stops waiting on its own token.
        var task = _inFlight.GetOrAdd(key, _ => ProduceAndCacheAsync(request, resolved, CancellationToken.None));
        try
        {
            using var activity = MapSystemDiagnostics.Tiles.StartActivity(
                "tile.produce", ActivityKind.Internal);
            activity?.SetTag("layer", layerKey);
            activity?.SetTag("z", request.Z);

            byte[] produced;
            try
            {
                produced = await task.WaitAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A data-source failure mid-render must not fail the
                // request: an empty tile is served here, uncached, and the
                // failure is logged with the layer. OperationCanceledException
                // propagates when the caller really did cancel.
                _logger.LogWarning(ex,
                    "tile produce failed for {Layer} {Z}/{X}/{Y}; serving empty tile (uncached).",
                    layerKey, request.Z, request.X, request.Y);
                _stats.Record(layerKey, hit: false, ms: sw.Elapsed.TotalMilliseconds);
                return TileResult.Empty();
            }

            _stats.Record(layerKey, hit: false, ms: sw.Elapsed.TotalMilliseconds);
            return new TileResult(produced, "application/vnd.mapbox-vector-tile", FromCache: false,
                sw.Elapsed.TotalMilliseconds, TileGzip.IsGzip(produced) ? "gzip" : null);
        }
        finally
        {
            // Every waiter removes this task's entry once the task has settled or it stops waiting,
            // so the next request after a failure starts a fresh produce instead of reusing the
            // faulted task, and a newer produce under the same key stays.
            _inFlight.TryRemove(KeyValuePair.Create(key, task));
        }
    }

    /// <summary>
    /// Only bytes that went through TileGzip.Compress are written to the cache. The empty result
    /// under cancellation and the tile from a failed read are returned without being stored.
    /// </summary>
    private async Task<byte[]> ProduceAndCacheAsync(
        TileRequest request, ResolvedLayer resolved, CancellationToken ct)
    {
        int z = request.Z, x = request.X, y = request.Y;
        
        if (!string.IsNullOrEmpty(resolved.Layer.TileArchivePath))
        {
            // The reader is opened once and kept for the service's lifetime, under a key that
            // ignores case.
            var archive = _archives.GetOrAdd(
                resolved.Layer.TileArchivePath!, TileArchives.Open);

            // A miss inside a sealed archive is AUTHORITATIVE ("no features
            // here"): empty is a normal, cached answer, and the live source
            // is never consulted for an archive-backed layer.
            var bytes = await archive.GetTileAsync(z, x, y, ct);
            // A null from the archive becomes an empty tile, which is then compressed and cached
            // like any other answer.
            var served = bytes ?? Array.Empty<byte>();
                if (!TileGzip.IsGzip(served)) served = TileGzip.Compress(served);
                await _cache.SetAsync(request, served, ct);
                return served;
        }

        var store = _dataStores.Open(resolved.DataStore);

        // Below the attribute zoom, point layers with enough rows are served
        // as point metatiles — read from the overview or one block pull —
        // instead of row-per-feature MVT.
        var belowAttrZoom = z < (resolved.Layer.Vector?.AttributeMinZoom ?? 12);
        var styleFields = StyleFieldsFor(resolved);

        // The metatile path strips every attribute, so style attributes are
        // only pushed down when the tile goes through the MVT path.
        var isPointLayer = await PointLayerProbe.IsPointLayerAsync(resolved.Layer, store, ct);
        var ovMode = (resolved.Layer.Vector?.OverviewMode).GetValueOrDefault();
        // A filtered request never takes the metatile path, because block tiles are cached under
        // an unfiltered key.
        var usePointMetatile = isPointLayer
            && _overview.Enabled
            && belowAttrZoom
            && string.IsNullOrEmpty(request.Filter)
            && ovMode != OverviewMode.Off
            // Only layers above the overview's feature threshold.
            && await PointLayerProbe.ExceedsAsync(
                resolved.Layer, store, _overview.AutoMinFeatures, ct);

        // Logged only once per layer id; TryAdd fails for every later request, even when the route
        // would be different.
        if (belowAttrZoom
            && string.IsNullOrEmpty(request.Filter)
            && store is IFastPointSource
            && _routeLogged.TryAdd(resolved.Layer.Id, 1))
        {
            _logger.LogInformation(
                "route {Layer}: isPoint={P}, overviewEnabled={E}, mode={M}, >{T}feat -> {Path}",
                resolved.Layer.Id, isPointLayer, _overview.Enabled, ovMode,
                _overview.AutoMinFeatures,
                usePointMetatile ? "OVERVIEW/metatile" : "native MVT (live)");
        }

        // The metatile encoder keeps no attributes, so no style fields are pushed down to it.
        var pushDown = usePointMetatile ? Array.Empty<string>() : styleFields;
        var needsStyleAttrs = pushDown.Count > 0;

        if (usePointMetatile)
        {
            // When the store has no fast point stream, the tile falls through to the MVT path
            // below, even though the metatile route was chosen.
            var fps = store as IFastPointSource;
            if (fps is not null)
            {
                // 4x4 metatile: ONE pull serves 16 standard tiles.
                var ox = (x / MvtMetaPerAxis) * MvtMetaPerAxis;
                var oy = (y / MvtMetaPerAxis) * MvtMetaPerAxis;
                // One render per (layer, z, block).
                var blockKey = $"mvtblk|{request.WorkspaceId}/{request.LayerId}|{z}/{ox}/{oy}";
                var blockTask = _mvtBlocks.GetOrAdd(blockKey, _ => RenderMvtBlockAsync(
                    resolved, fps, z, ox, oy, CancellationToken.None));
                try { await blockTask.WaitAsync(ct); }
                finally { _mvtBlocks.TryRemove(blockKey, out _); }
                // Every tile of the block is now cached; return this one.
                // The empty fallback covers a pull that was not written to
                // the cache.
                return await _cache.GetAsync(request, ct)
                    ?? Array.Empty<byte>();
            }
        }

        // Unfiltered requests first try the store's native MVT encoder,
        // with the style attributes pushed down; null falls back to the
        // live encoder below.
        byte[]? native = string.IsNullOrEmpty(request.Filter)
            ? await store.TryGetNativeMvtAsync(resolved.Layer, z, x, y, pushDown, ct)
            : null;

        byte[] mvt;
        if (native is not null)
        {
            mvt = native;
        }
        else
        {
        // Tolerance is one tile's width in degrees divided by the extent, about one output pixel.
        // At z=0 with extent 4096 this is 360/1/4096 ≈ 0.088°.
        var tolerance = _options.SimplifyAtLowZoom ? 360.0 / TileMatrix.TilesPerAxis(z) / _options.Extent : 0.0;

        // No style attributes needed -> the columnless, much cheaper stream.
        var needStyleAttrsNow = z >= (resolved.Layer.Vector?.AttributeMinZoom ?? 12) || needsStyleAttrs;
        var query = new FeatureQuery
        {
            Bbox = TileMatrix.TileBoundsBuffered4326(z, x, y, _options.EdgeBufferRatio),
            OutputSrid = 4326,
            Limit = _options.MaxFeaturesPerTile,
            SimplifyTolerance = tolerance,
            GeometryOnly = !needStyleAttrsNow,
            AttributeFilter = request.Filter
        };

        var features = new List<FeatureRecord>(256);
        // A transport error mid-stream (revoked grant, dropped connection,
        // statement timeout) must not fail the request: the collected
        // features encode normally and the partial tile goes out UNCACHED
        // so a briefly-broken source never poisons the cache.
        var readFailed = false;
        try
        {
            await foreach (var feature in store.QueryAsync(resolved.Layer, query, ct))
            {
                features.Add(feature);
                // Reading stops at the cap so a tile never holds more than MaxFeaturesPerTile
                // features.
                if (features.Count >= _options.MaxFeaturesPerTile)
                {
                    break;
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            readFailed = true;
            _logger.LogWarning(ex,
                "source read failed for {Layer} {Z}/{X}/{Y}; serving an UNCACHED partial/empty tile.",
                resolved.Layer.Id, z, x, y);
        }

        mvt = MvtEncoder.EncodeFast(resolved.Layer.Id, features, z, x, y,
            _options.Extent, tolerance);
        if (readFailed)
        {
            // NEVER cache a tile from a failed read.
            return TileGzip.Compress(mvt);
        }
        }

        // A cancelled pull is truncated, not "the region is empty": an
        // empty tile produced under cancellation must NEVER be cached.
        if (mvt.Length == 0 && ct.IsCancellationRequested)
        {
            return mvt;
        }

        mvt = TileGzip.Compress(mvt);

        await _cache.SetAsync(request, mvt, ct);
        return mvt;
    }

    /// <summary>
    /// Renders one metatile block: the overview (or a single source pull)
    /// answers all 16 tiles, each point is clipped into every tile of the
    /// block whose buffered extent it reaches, deduplicated per decimation
    /// cell, and the 16 tiles are scattered into the cache.
    /// </summary>
    private async Task RenderMvtBlockAsync(
        ResolvedLayer resolved, IFastPointSource fps, int z, int ox, int oy, CancellationToken ct)
    {
        int extent = (int)_options.Extent;

        // WGS84 bounds of the whole 4x4 block, widened by 4/256 of a tile
        // on each side so points just outside the block still reach the
        // buffer margin of its edge tiles.
        var first = TileMatrix.TileBounds4326(z, ox, oy);
        var last = TileMatrix.TileBounds4326(z, ox + MvtMetaPerAxis - 1, oy + MvtMetaPerAxis - 1);
        // The padding is 4/256 of one tile. With a 0.1° tile width that is about 0.0016° on each
        // side of the block.
        var padX = first.Width * 4.0 / 256.0;
        var padY = first.Height * 4.0 / 256.0;
        var blockBox = new BoundingBox(
            first.MinX - padX, last.MinY - padY, last.MaxX + padX, first.MaxY + padY, 4326);

        var tb = new BoundingBox[MvtMetaPerAxis * MvtMetaPerAxis];
        for (var ty = 0; ty < MvtMetaPerAxis; ty++)
            for (var tx = 0; tx < MvtMetaPerAxis; tx++)
                tb[ty * MvtMetaPerAxis + tx] = TileMatrix.TileBounds3857(z, ox + tx, oy + ty);

        var survivors = new List<(int X, int Y)>[MvtMetaPerAxis * MvtMetaPerAxis];
        for (var i = 0; i < survivors.Length; i++)
        {
            survivors[i] = new List<(int X, int Y)>(256);
        }
        // The keys combine tile index and cell, so the same cell is deduplicated separately in
        // each tile.
        var seen = new HashSet<long>();

        // 3px decimation cells at 256px tile scale; each tile keeps points
        // up to one cell outside its own extent.
        var cellExtent = extent / 256.0 * 3.0;
        var bufExtent = (int)Math.Ceiling(cellExtent);

        var vector = resolved.Layer.Vector;
        var overviewOff = vector is not null && vector.OverviewMode == OverviewMode.Off;
        var ttl = vector?.OverviewTtlSeconds ?? _overview.DefaultTtlSeconds;
        var minZoom = vector?.OverviewMinZoom ?? _overview.MinZoom;
        var maxZoom = vector?.OverviewMaxZoom ?? _overview.MaxZoom;
        // Per-layer overview settings override the manager defaults. The overview is only used
        // when z lies within its min and max zoom.
        var useOverview = !overviewOff && z >= minZoom && z <= maxZoom;

        var overview = useOverview
            ? await _overview.GetAsync(resolved.Workspace.Id, resolved.Layer.Id,
                resolved.Layer.UpdatedUtc.UtcTicks, ttl, StreamLayer, ct)
            : null;

        // The overview is still being built: leave the block uncached so a
        // later request renders it.
        if (overview is null && useOverview
            && _overview.IsBuilding(resolved.Workspace.Id, resolved.Layer.Id))
        {
            return;
        }

        if (overview is not null)
        {
            var (lons, lats) = overview.Query(z, blockBox);
            for (var i = 0; i < lons.Count; i++)
            {
                Accumulate(lons[i], lats[i]);
            }
        }
        else
        {
            var query = new FeatureQuery
            {
                Bbox = blockBox,
                OutputSrid = 4326,
                Limit = 5_000_000,
                GeometryOnly = true,
                DecimateGrid = blockBox.Width / 1024.0 * 3.0,
                CommandTimeoutSeconds = 120
            };

            try
            {
                await foreach (var (lon, lat) in fps.StreamPointsAsync(resolved.Layer, query, ct))
                {
                    Accumulate(lon, lat);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // The block is NOT cached: a truncated block would poison
                // every tile of it.
                _logger.LogWarning(ex,
                    "block pull failed for {Layer} z{Z}/{Ox}/{Oy}; NOT caching (will re-render).",
                    resolved.Layer.Id, z, ox, oy);
                return;
            }
        }

        // Block finished: scatter into the cache; the triggering tile is
        // one of these entries.
        for (var dy = 0; dy < MvtMetaPerAxis; dy++)
        {
            for (var dx = 0; dx < MvtMetaPerAxis; dx++)
            {
                var payload = TileGzip.Compress(MvtPointEncoder.Encode(
                    resolved.Layer.Id, survivors[dy * MvtMetaPerAxis + dx], (uint)extent));
                await _cache.SetAsync(
                    new TileRequest(resolved.Workspace.Id, resolved.Layer.Id, z,
                        ox + dx, oy + dy, null),
                    payload, ct);
            }
        }

        IAsyncEnumerable<(double, double)> StreamLayer(CancellationToken token) =>
            fps.StreamPointsAsync(resolved.Layer, new FeatureQuery
            {
                OutputSrid = 4326,
                Limit = int.MaxValue,
                GeometryOnly = true,
                IgnoreMaxFeatures = true,
                DecimateGrid = _overview.BuildDecimateDegrees,
                CommandTimeoutSeconds = 300
            }, token);

        // Clips one WGS84 point into its own tile and the neighbouring
        // tiles of the block, keeping the first point of each cell per tile.
        void Accumulate(double lon, double lat)
        {
            // This is half the Web Mercator world width in metres. lon/lat are projected to the
            // same metres as the bounds in tb.
            const double originShift = 20037508.342789244;

            var (tileX, tileY) = TileMatrix.LngLatToTile(lon, lat, z);
            var cx = (int)tileX - ox;
            var cy = (int)tileY - oy;
            var mx = lon / 180.0 * originShift;
            var my = Math.Log(Math.Tan((90.0 + lat) * Math.PI / 360.0)) / Math.PI * originShift;

            // A point can also land in the buffer margin of its eight neighbouring tiles, but only
            // of tiles inside the block.
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    var nx = cx + dx;
                    var ny = cy + dy;
                    if (nx < 0 || nx >= MvtMetaPerAxis || ny < 0 || ny >= MvtMetaPerAxis)
                    {
                        continue;
                    }

                    var index = ny * MvtMetaPerAxis + nx;
                    var bounds = tb[index];
                    // The pixel position can be negative or reach beyond extent inside the buffer.
                    // Points past the buffer are skipped below.
                    var px = (int)Math.Floor((mx - bounds.MinX) / bounds.Width * extent);
                    var py = (int)Math.Floor((bounds.MaxY - my) / bounds.Height * extent);
                    if (px < -bufExtent || px >= extent + bufExtent
                        || py < -bufExtent || py >= extent + bufExtent)
                    {
                        continue;
                    }

                    // Adding extent keeps the cell numbers positive for buffer points. The layout
                    // is 20 bits each for cellX and cellY, with the tile index shifted above them.
                    var cellX = (long)((px + extent) / cellExtent);
                    var cellY = (long)((py + extent) / cellExtent);
                    var cellKey = ((long)index << 40) | (cellX << 20) | cellY;
                    if (seen.Add(cellKey))
                    {
                        survivors[index].Add((px, py));
                    }
                }
            }
        }
    }

    private IReadOnlyList<string> StyleFieldsFor(ResolvedLayer resolved)
    {
        var style = resolved.DefaultStyle;
        var json = style?.Definition;
        if (json is not { Length: > 0 })
        {
            return Array.Empty<string>();
        }

        // The key includes the style's update time, so an edited style is parsed again. Entries
        // for older versions stay in the dictionary.
        var cacheKey = $"{resolved.Workspace.Id}/{style!.Id}@{style.UpdatedUtc.UtcTicks}";
        return _styleFields.GetOrAdd(cacheKey, _ =>
        {
            try
            {
                // Serialized with Web defaults (camelCase): never parse the
                // stored document with ad-hoc options that bind nothing.
                var parsed = JsonSerializer.Deserialize<MapStyle>(json, JsonSerializerOptions.Web);
                return parsed?.RequiredAttributes() ?? Array.Empty<string>();
            }
            catch (JsonException)
            {
                return Array.Empty<string>();
            }
        });
    }
}
