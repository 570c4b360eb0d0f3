using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Runtime;
using MapSystem.Rendering;
using MapSystem.Tiles.Cache;
using MapSystem.Tiles.GridSets;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MapSystem.Tiles.Seeding;

/// <summary>
/// Consumes seed jobs and pre-renders every tile of every requested format for the
/// requested zoom range, so tiles are ready before a client asks for them. Throttled
/// through <see cref="ResourceGovernor"/> so a big seed cannot starve live rendering.
/// </summary>
public sealed class SeedWorker : BackgroundService
{
    private readonly ISeedQueue _queue;
    private readonly ISeedProgressStore _progress;
    private readonly ITileService _tiles;
    private readonly ICatalog _catalog;
    private readonly IMapRenderer _renderer;
    private readonly MetaTileRenderer _meta;
    private readonly IRasterTileStore _rasterStore;
    private readonly ITileCache _tileCache;
    private readonly ResourceGovernor _governor;
    private readonly ILogger<SeedWorker> _logger;

    /// <summary>
    /// Cap on the tiles a single seed job may touch, so a single accidentally
    /// library-wide job (e.g. a whole-planet bbox at z14+) cannot fill the disk
    /// before anyone notices.
    /// </summary>
    public const long MaxTilesPerJob = 5_000_000L;

    public SeedWorker(
        ISeedQueue queue,
        ISeedProgressStore progress,
        ITileService tiles,
        ICatalog catalog,
        IMapRenderer renderer,
        MetaTileRenderer meta,
        IRasterTileStore rasterStore,
        ITileCache tileCache,
        ResourceGovernor governor,
        ILogger<SeedWorker> logger)
    {
        _queue = queue;
        _progress = progress;
        _tiles = tiles;
        _catalog = catalog;
        _renderer = renderer;
        _meta = meta;
        _rasterStore = rasterStore;
        _tileCache = tileCache;
        _governor = governor;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Seed worker started.");
        while (!stoppingToken.IsCancellationRequested)
        {
            SeedJob? job = null;
            try
            {
                job = await _queue.DequeueAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation while waiting on the queue ends the worker cleanly.
                break;
            }
            catch (Exception ex)
            {
                // After a failed read the job stays null and the loop retries right away, with no
                // delay.
                _logger.LogWarning(ex, "Seed queue read failed; retrying.");
            }

            if (job is null)
            {
                continue;
            }

            await ProcessJobAsync(job, stoppingToken);
        }
    }

    /// <summary>Renders every tile of every format for one job, reporting progress as it goes.</summary>
    public async Task ProcessJobAsync(SeedJob job, CancellationToken ct = default)
    {
        // Bbox defaults to the layer's full extent so "seed" with no bbox covers the
        // whole layer — the same thing someone's reaching for when they say
        // "pre-render everything".
        var layerExtent = _catalog.ResolveLayer(job.WorkspaceId, job.LayerId)?.Layer.Extent;
        // With no bbox and no resolvable layer, the job covers the whole world.
        var bbox = job.Bbox ?? layerExtent ?? BoundingBox.World;
        var gridSet = GridSetRegistry.Resolve(job.GridSetId);
        var formats = NormaliseFormats(job.Formats);

        // Total is computed against the grid set's matrix size AND the format count:
        // seeding four formats multiplies the base tile count by four, and reporting
        // progress against a one-format total would read "done" at 25%.
        var totalTiles = CountTiles(bbox, job.MinZoom, job.MaxZoom, gridSet) * formats.Count;
        // The size check runs before any truncate, so a rejected job never clears an existing
        // cache. It is reported with the completed flag set and zero done, and nothing is
        // rendered.
        if (totalTiles > MaxTilesPerJob)
        {
            await _progress.ReportAsync(new SeedProgress(
                job.JobId, 0, totalTiles, true,
                $"Job too large ({totalTiles} tiles > {MaxTilesPerJob}). Narrow the bbox or zoom range."), ct);
            return;
        }

        _logger.LogInformation(
            "Seeding {Ws}/{Layer} [{Formats}] {Grid} z{Min}-{Max}: {Total} tiles.",
            job.WorkspaceId, job.LayerId, string.Join(",", formats), gridSet.Id, job.MinZoom, job.MaxZoom, totalTiles);

        // A seed that runs against a stale cache just keeps serving stale tiles.
        // If the caller asked for it, drop everything this layer has cached and
        // re-render from scratch.
        if (job.Truncate)
        {
            // A failed truncate is only logged. Seeding continues over whatever is still cached.
            try
            {
                await _tileCache.InvalidateLayerAsync(job.WorkspaceId, job.LayerId, ct);
                _rasterStore.InvalidateLayer(job.WorkspaceId, job.LayerId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reseed truncate failed for {Ws}/{Layer}", job.WorkspaceId, job.LayerId);
            }
        }

        // The layer is resolved again after the truncate rather than reusing the earlier lookup.
        var layer = _catalog.ResolveLayer(job.WorkspaceId, job.LayerId);
        var styleId = job.StyleId ?? layer?.Layer.DefaultStyleId;
        // Stamp the raster tiles with the layer's generation: that makes the raster
        // key a direct function of the catalogue, not of whether some side table
        // happened to get invalidated.
        var stamp = layer?.Layer.UpdatedUtc.UtcTicks ?? 0;

        long done = 0;
        var lastReport = DateTimeOffset.UtcNow;
        try
        {
            for (var z = job.MinZoom; z <= job.MaxZoom && !ct.IsCancellationRequested; z++)
            {
                var (minX, minY, maxX, maxY) = gridSet.TileRange(bbox, z);
                for (var x = minX; x <= maxX; x++)
                {
                    for (var y = minY; y <= maxY; y++)
                    {
                        // Checked once per cell, so cancellation takes effect within a zoom level,
                        // not just between levels.
                        ct.ThrowIfCancellationRequested();
                        foreach (var format in formats)
                        {
                            await SeedOneAsync(job, gridSet, format, z, (int)x, (int)y, styleId,
                                stamp, ct);
                            done++;
                        }

                        // done counts tiles times formats. With 4 formats it steps by 4 per cell,
                        // so done % 256 is hit every 64 cells; with 3 formats it is hit every 256
                        // cells. The 2-second check keeps reports flowing between those points.
                        if (done % 256 == 0 || DateTimeOffset.UtcNow - lastReport > TimeSpan.FromSeconds(2))
                        {
                            lastReport = DateTimeOffset.UtcNow;
                            await _progress.ReportAsync(new SeedProgress(job.JobId, done, totalTiles, false), ct);
                            // Throttling happens only on the 256 boundary, not on timer-driven
                            // reports, so pacing follows the amount of work rather than the wall
                            // clock.
                            if (done % 256 == 0)
                            {
                                await _governor.ThrottleAsync(ct); // don't hog the thread pool for the whole job
                            }
                        }
                    }
                }
            }

            await _progress.ReportAsync(new SeedProgress(job.JobId, done, totalTiles, true), ct);
            _logger.LogInformation("Seed job {Job} completed: {Done}/{Total}.", job.JobId, done, totalTiles);
        }
        catch (OperationCanceledException)
        {
            // ct is already cancelled here, so passing it would make the final report throw
            // instead of recording "cancelled".
            await _progress.ReportAsync(new SeedProgress(job.JobId, done, totalTiles, false, "cancelled"),
                CancellationToken.None);
            // Rethrowing leaves ExecuteAsync too, because nothing there catches it, so a cancelled
            // job also stops the worker loop.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Seed job {Job} failed.", job.JobId);
            // Any other failure marks the job completed with the error text, and the worker moves
            // on to the next job.
            await _progress.ReportAsync(new SeedProgress(job.JobId, done, totalTiles, true, ex.Message), CancellationToken.None);
        }
    }

    /// <summary>
    /// Renders one tile in one format. <c>mvt</c> warms the vector cache (WebMercatorQuad
    /// only — that's the only grid set with an MVT route today). <c>png</c> pre-renders
    /// through the same <see cref="MetaTileRenderer"/> the live path uses, so a seeded tile
    /// and a requested tile are byte-identical. <c>jpg</c>/<c>webp</c> render a single tile
    /// and store it in the raster store unless it is already there.
    /// </summary>
    private async Task SeedOneAsync(SeedJob job, GridSet gridSet, string format, int z, int x, int y,
        string? styleId, long stamp, CancellationToken ct)
    {
        try
        {
            switch (format)
            {
                case "mvt":
                    // Skipped tiles still count toward done in the caller, so progress for a
                    // non-WebMercatorQuad job can reach the total.
                    if (gridSet.Id != GridSetRegistry.WebMercatorQuad.Id) return; // only WM-Q has an MVT route
                    await _tiles.GetTileAsync(new TileRequest(job.WorkspaceId, job.LayerId, z, x, y), ct);
                    break;

                case "png":
                    var ox = _meta.BlockOrigin(x, z);
                    var oy = _meta.BlockOrigin(y, z);
                    var perAxis = _meta.PerAxisForZoom(z);
                    var innerBbox = gridSet.TileBounds(z, ox, oy);
                    // The block runs from its origin tile to the last tile in perAxis, not clamped
                    // at the matrix edge, because the renderer cuts it into perAxis × perAxis tiles.
                    var outerBbox = gridSet.TileBounds(z, ox + perAxis - 1, oy + perAxis - 1);
                    // Min X and max Y come from the origin tile, and max X and min Y from the far
                    // corner tile. This assumes row indices grow as Y falls.
                    var block = new BoundingBox(innerBbox.MinX, outerBbox.MinY, outerBbox.MaxX, innerBbox.MaxY, gridSet.Srid);
                    await _meta.GetTileAsync(
                        job.WorkspaceId, job.LayerId, z, x, y, block, styleId, stamp, ct,
                        gridSet: gridSet.Id, persist: true);
                    break;

                case "jpg" or "webp":
                    var mime = format == "jpg" ? "image/jpeg" : "image/webp";
                    // A hit requires the same stamp. After the layer changes, the key differs, so
                    // the tile is rendered again even without a truncate.
                    if (_rasterStore.Get(job.WorkspaceId, job.LayerId, gridSet.Id, z, x, y, mime, styleId, stamp) is { Length: > 0 })
                    {
                        break;
                    }
                    var tileBbox = gridSet.TileBounds(z, x, y);
                    var result = await _renderer.RenderAsync(new RenderRequest(
                        job.WorkspaceId, job.LayerId, tileBbox, 256, 256, styleId, mime, format == "webp"), ct);
                    _rasterStore.Set(job.WorkspaceId, job.LayerId, gridSet.Id, z, x, y, mime, styleId, stamp, result.Content);
                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // One bad tile shouldn't kill a seed run — the live path will still
            // serve it.
            _logger.LogDebug(ex, "Seed tile failed {Ws}/{Layer} {Fmt} {Z}/{X}/{Y}",
                job.WorkspaceId, job.LayerId, format, z, x, y);
        }
    }

    /// <summary>Normalises and de-duplicates the formats a job asks for, defaulting to MVT.</summary>
    public static List<string> NormaliseFormats(IEnumerable<string>? formats)
    {
        string[] known = { "mvt", "png", "jpg", "webp" };
        // Null entries become empty strings and are dropped, as are unknown names. Matching is by
        // substring, so "image/jpeg" maps to jpg. For example, ["PNG", " image/jpeg ", "png"]
        // gives ["png", "jpg"].
        var list = (formats ?? Enumerable.Empty<string>())
            .Select(f => (f ?? "").Trim().ToLowerInvariant())
            .Select(f => f.Contains("jpe") || f.Contains("jpg") ? "jpg"
                : f.Contains("png") ? "png"
                : f.Contains("webp") ? "webp"
                : f.Contains("mvt") || f.Contains("pbf") || f.Contains("vector") ? "mvt"
                : f)
            .Where(f => known.Contains(f))
            .Distinct()
            .ToList();
        // An empty or fully unrecognised request falls back to MVT only.
        return list is { Count: > 0 } ? list : new List<string> { "mvt" };
    }

    /// <summary>Total tile count for the bbox over the zoom range, under the grid set's own tile matrices.</summary>
    public static long CountTiles(BoundingBox bbox, int minZoom, int maxZoom, GridSet? gridSet = null)
    {
        var set = gridSet ?? GridSetRegistry.Default;
        long total = 0;
        // If minZoom is greater than maxZoom, the total is 0.
        for (var z = minZoom; z <= maxZoom; z++)
        {
            var (minX, minY, maxX, maxY) = set.TileRange(bbox, z);
            // Ranges are inclusive. For example, x 3..5 by y 0..1 gives 3 × 2 = 6 tiles.
            total += (maxX - minX + 1) * (maxY - minY + 1);
        }

        return total;
    }
}
