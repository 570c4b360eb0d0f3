/*
 * Registers the /api/tilecache route group that administers cached tiles. It covers PMTiles export
 * jobs, grid set lookup, per-layer grid set and format selection, storage status, seeding,
 * truncation, blank-tile purging and pushing a pyramid to another node. Handlers that act on a
 * workspace first resolve the layer where one is named, then call WorkspaceAccess.RequireManage
 * and return its result whenever it is non-null. Handlers that run without a workspace require the
 * Admin role instead. The records at the end are the request bodies these handlers bind.
 */
using System.IO;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Orchestrator;
using MapSystem.Orchestrator.Models;
using MapSystem.Rendering;
using MapSystem.Styles;
using MapSystem.Tiles.Cache;
using MapSystem.Tiles.GridSets;
using MapSystem.Tiles.Seeding;

namespace MapSystem.Ogc;

/// <summary>Administration of the tile cache: bulk seeding and invalidation.</summary>
public static class TileCacheApiEndpoints
{
    /// <summary>
    /// Every route is added to one group, and the builder is returned so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapMapSystemTileCacheApi(this IEndpointRouteBuilder app)
    {
        // Antiforgery validation is switched off for every route in this group.
        var api = app.MapGroup("/api/tilecache").DisableAntiforgery();

        api.MapPost("/pmtiles", (HttpContext ctx, ICatalog catalog, PmTilesExportService export,
            PmTilesExportDto dto) =>
        {
            // The access check runs before Start, so a denied caller never creates a job.
            if (WorkspaceAccess.RequireManage(ctx, catalog, dto.Workspace) is { } deny) return deny;
            // Start yields either a job or an error message. A job gets 202 with the URL of its
            // status route; otherwise the error goes back as 400.
            var (job, error) = export.Start(dto.Workspace, dto.Layer, dto.MinZoom, dto.MaxZoom);
            return job is not null
                ? Results.Accepted($"/api/tilecache/pmtiles/{job.Id}", JobView(job))
                : Results.BadRequest(new { error });
        });
        // Jobs in workspaces the caller cannot manage are left out of the list rather than
        // rejected, so the list may be empty.
        api.MapGet("/pmtiles", (HttpContext ctx, ICatalog catalog, PmTilesExportService export) =>
            Results.Json(export.Jobs
                .Where(j => WorkspaceAccess.RequireManage(ctx, catalog, j.Workspace) is null)
                .Select(JobView)));
        // An unknown id and a forbidden job both produce 404, so callers cannot tell them apart.
        api.MapGet("/pmtiles/{id}", (HttpContext ctx, ICatalog catalog, PmTilesExportService export,
            string id) =>
            export.Get(id) is { } job && WorkspaceAccess.RequireManage(ctx, catalog, job.Workspace) is null
                ? Results.Json(JobView(job))
                : Results.NotFound());
        // Because && short-circuits, Cancel runs only after the lookup and access check succeed.
        // If Cancel returns false, the caller also gets 404.
        api.MapDelete("/pmtiles/{id}", (HttpContext ctx, ICatalog catalog, PmTilesExportService export,
            string id) =>
            export.Get(id) is { } job && WorkspaceAccess.RequireManage(ctx, catalog, job.Workspace) is null
                   && export.Cancel(id)
                ? Results.NoContent()
                : Results.NotFound());
        // The pattern matches only a job whose State is "done" and whose FileName is non-null. The
        // file is served from ExportDirectory with range processing on, so clients can request
        // byte ranges.
        api.MapGet("/pmtiles/{id}/download", (HttpContext ctx, ICatalog catalog,
            PmTilesExportService export, string id) =>
            export.Get(id) is { State: "done", FileName: { } file } job
                   && WorkspaceAccess.RequireManage(ctx, catalog, job.Workspace) is null
                ? Results.File(Path.Combine(export.ExportDirectory, file), "application/vnd.pmtiles", file,
                    enableRangeProcessing: true)
                : Results.NotFound());

        // Tile set registry.
        api.MapGet("/gridsets", (string? q, int? take) =>
        {
            // Search and the take limit apply to the selectable sets only.
            IEnumerable<GridSetOption> sets = GridSetRegistry.Selectable();
            if (!string.IsNullOrWhiteSpace(q))
            {
                var needle = q.Trim();
                // Id and name match case-insensitively as substrings, and the EPSG number matches
                // as text, so q "385" finds EPSG 3857.
                sets = sets.Where(o => o.Id.Contains(needle, StringComparison.OrdinalIgnoreCase)
                                       || o.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
                                       || o.Epsg.ToString().Contains(needle));
            }
            // take defaults to 200 and is clamped to 1..10000, so take=0 returns one set and
            // take=50000 returns at most 10000.
            return Results.Json(sets.Take(Math.Clamp(take ?? 200, 1, 10000))
                .Select(o => new { id = o.Id, name = o.Name, epsg = o.Epsg, wellKnown = o.WellKnown }));
        });
        api.MapGet("/gridsets/{id}", (string id) =>
        {
            var gs = GridSetRegistry.Find(id);
            if (gs is null) return Results.NotFound($"Unknown grid set '{id}'.");
            // Levels run from 0 through MaxLevel inclusive, so a MaxLevel of 20 lists 21 entries.
            return Results.Json(new
            {
                id = gs.Id, title = gs.Title, srid = gs.Srid, crsUrn = gs.CrsUrn, tileSize = gs.TileSize,
                maxLevel = gs.MaxLevel, extent = new[] { gs.MinX, gs.MinY, gs.MaxX, gs.MaxY },
                metersPerUnit = gs.MetersPerUnit,
                levels = Enumerable.Range(0, gs.MaxLevel + 1).Select(z => new
                {
                    z, scale = gs.ScaleDenominator(z), resolution = gs.Resolution(z),
                    width = gs.MatrixWidth(z), height = gs.MatrixHeight(z),
                }),
            });
        });

        // Returns the grid sets assigned to the layer as resolved by ForLayer, its cache formats
        // and its zoom bounds. The zoom bounds keep their property names MinZoom and MaxZoom.
        api.MapGet("/layers/{workspace}/{layer}", (ICatalog catalog, string workspace, string layer) =>
        {
            var resolved = catalog.ResolveLayer(workspace, layer);
            if (resolved is null) return Results.NotFound();
            return Results.Json(new
            {
                gridSets = GridSetRegistry.ForLayer(resolved.Layer.GridSetIds)
                    .Select(g => new { id = g.Id, title = g.Title, srid = g.Srid }),
                formats = resolved.Layer.CacheFormats, resolved.Layer.MinZoom, resolved.Layer.MaxZoom,
            });
        });
        api.MapPut("/layers", async (HttpContext ctx, ICatalog catalog, ICatalogWriter writer,
            GridSetSelectionDto dto, CancellationToken ct) =>
        {
            // The layer is resolved before the access check, so a missing layer always yields 404.
            if (catalog.ResolveLayer(dto.Workspace, dto.Layer) is not { } resolved)
                return Results.NotFound($"Layer '{dto.Workspace}:{dto.Layer}' not found.");
            if (WorkspaceAccess.RequireManage(ctx, catalog, dto.Workspace) is { } deny) return deny;
            var layer = resolved.Layer;

            // A null list leaves that setting untouched. Every id is validated before any change,
            // so one unknown id rejects the whole request and lists all unknown ids.
            if (dto.GridSets is not null)
            {
                var unknown = dto.GridSets.Where(g => GridSetRegistry.Find(g) is null).ToList();
                if (unknown.Count > 0) return Results.BadRequest($"Unknown grid set(s): {string.Join(", ", unknown)}.");
                // Each input is mapped to its canonical Id, and Distinct collapses inputs that
                // resolve to the same set into one entry.
                layer.GridSetIds = dto.GridSets.Select(g => GridSetRegistry.Resolve(g).Id).Distinct().ToList();
            }
            if (dto.Formats is not null)
            {
                var allowed = new[] { "png", "jpg", "webp", "pbf" };
                // The comparison is case-insensitive, so "PNG" is accepted. A null entry never
                // matches the allowed list and is reported as unknown. That is why the plain
                // ToLowerInvariant below cannot meet a null.
                var unknown = dto.Formats.Where(f => !allowed.Contains(f?.ToLowerInvariant())).ToList();
                if (unknown.Count > 0) return Results.BadRequest($"Unknown format(s): {string.Join(", ", unknown)}. Use png, jpg, webp, pbf.");
                layer.CacheFormats = dto.Formats.Select(f => f.ToLowerInvariant()).Distinct().ToList();
            }
            // Changes are made on the resolved layer object and persisted with a single upsert
            // together with the new timestamp.
            layer.UpdatedUtc = DateTimeOffset.UtcNow;
            await writer.UpsertLayerAsync(dto.Workspace, layer, ct);
            return Results.Json(new { layer.GridSetIds, layer.CacheFormats });
        });

        // Status the admin sees before invalidating or seeding.
        api.MapGet("/status", (HttpContext ctx, ICatalog catalog, TileCacheAdmin admin, string? workspace,
            string? layer) =>
        {
            // With a workspace the manage check applies. Without one the query covers everything,
            // and only the Admin role may run it.
            if (workspace is not null && WorkspaceAccess.RequireManage(ctx, catalog, workspace) is { } deny)
                return deny;
            if (workspace is null && !ctx.User.IsInRole("Admin"))
                return Results.Forbid();
            var storage = admin.Storage();
            var pyramids = admin.Pyramids(workspace, layer);
            // Only the file name of each pyramid is exposed, not its full path. The totals are
            // computed from the same pyramid list.
            return Results.Json(new
            {
                storage = new
                {
                    storage.Directory, storage.Exists, storage.Writable, storage.Provider,
                    totalBytes = storage.TotalBytes, freeBytes = storage.FreeBytes,
                    usedByCacheBytes = storage.UsedByCacheBytes,
                },
                pyramids = pyramids.Select(p => new
                {
                    p.WorkspaceId, p.LayerId, p.GridSet, p.Format, p.StyleId, p.TileCount, p.SizeBytes,
                    zoomRange = p.ZoomRange,
                    levels = p.Levels.Select(l => new { z = l.Key, tiles = l.Value }),
                    file = Path.GetFileName(p.FilePath),
                }),
                totals = new { files = pyramids.Count, tiles = pyramids.Sum(p => p.TileCount),
                               bytes = pyramids.Sum(p => p.SizeBytes) },
            });
        });

        // Seeding.
        api.MapPost("/seed", async (HttpContext ctx, ICatalog catalog, ISeedQueue queue,
            ISeedProgressStore progress, SeedDto dto, CancellationToken ct) =>
        {
            if (catalog.ResolveLayer(dto.Workspace, dto.Layer) is not { } resolved)
                return Results.NotFound($"Layer '{dto.Workspace}:{dto.Layer}' not found.");
            if (WorkspaceAccess.RequireManage(ctx, catalog, dto.Workspace) is { } deny) return deny;
            // For example, min 5 with max 3 is rejected, and so is any max above 24.
            if (dto.MinZoom < 0 || dto.MaxZoom < dto.MinZoom || dto.MaxZoom > 24)
                return Results.BadRequest("Invalid zoom range (0..24, min <= max).");

            var gridSet = GridSetRegistry.Find(dto.GridSet);
            if (gridSet is null) return Results.BadRequest($"Unknown grid set '{dto.GridSet}'.");
            // A request bbox is used only when it has exactly four values, read as minX, minY,
            // maxX, maxY in EPSG:4326. Otherwise the layer extent is used if it is valid and
            // already in 4326. Otherwise bbox stays null, and the whole world is assumed for the
            // estimates below.
            BoundingBox? bbox = null;
            if (dto.Bbox is { Length: 4 })
                bbox = new BoundingBox(dto.Bbox[0], dto.Bbox[1], dto.Bbox[2], dto.Bbox[3], 4326);
            else if (resolved.Layer.Extent is { IsValid: true, Srid: 4326 } extent)
                bbox = extent;

            // Request formats override the layer's cache formats, and either list passes through
            // NormaliseFormats.
            var formats = SeedWorker.NormaliseFormats(dto.Formats ?? resolved.Layer.CacheFormats.ToArray());
            var job = new SeedJob
            {
                WorkspaceId = dto.Workspace, LayerId = dto.Layer,
                MinZoom = dto.MinZoom, MaxZoom = dto.MaxZoom, Bbox = bbox,
                GridSetId = gridSet.Id, Formats = formats, StyleId = dto.StyleId, Truncate = dto.Reseed,
            };
            // The estimate is tiles per format times the format count: 1000 tiles in 2 formats
            // give 2000. It is checked against MaxTilesPerJob before anything is stored or queued.
            var estimated = SeedWorker.CountTiles(bbox ?? BoundingBox.World, dto.MinZoom, dto.MaxZoom, gridSet)
                            * formats.Count;
            if (estimated > SeedWorker.MaxTilesPerJob)
                return Results.BadRequest($"Job too large ({estimated} tiles > {SeedWorker.MaxTilesPerJob}). Narrow the area, the zoom range or the formats.");
            // Initial progress (0 done, estimated total, not completed, no error) is written
            // before enqueueing, so /jobs/{jobId} can find the job even before a worker picks it
            // up.
            await progress.ReportAsync(new SeedProgress(job.JobId, 0, estimated, false, null), ct);
            await queue.EnqueueAsync(job, ct);
            // byLevel repeats the estimate per zoom, so min 3 and max 5 give entries for 3, 4 and
            // 5.
            return Results.Json(new
            {
                job.JobId, estimated, gridSet = gridSet.Id, formats, reseed = dto.Reseed, bbox = bbox is { } b
                    ? new[] { b.MinX, b.MinY, b.MaxX, b.MaxY } : null,
                byLevel = Enumerable.Range(dto.MinZoom, dto.MaxZoom - dto.MinZoom + 1).Select(z => new
                {
                    z, tiles = SeedWorker.CountTiles(bbox ?? BoundingBox.World, z, z, gridSet) * formats.Count,
                }),
            });
        });

        // Reads only the progress store, so any job id that has reported progress can be polled
        // here.
        api.MapGet("/jobs/{jobId}", async (ISeedProgressStore progress, string jobId, CancellationToken ct) =>
        {
            var job = await progress.GetAsync(jobId, ct);
            return job is null
                ? Results.NotFound()
                : Results.Json(new
                {
                    job.JobId, job.Done, job.Total, job.Percent, job.Completed, job.Error,
                });
        });

        // Deletes the cache of a layer: all formats or one specific.
        api.MapPost("/truncate", async (HttpContext ctx, ICatalog catalog, ITileCache cache,
            IRasterTileStore rasterStore, ClearDto dto, CancellationToken ct) =>
        {
            if (catalog.ResolveLayer(dto.Workspace, dto.Layer) is null)
                return Results.NotFound($"Layer '{dto.Workspace}:{dto.Layer}' not found.");
            if (WorkspaceAccess.RequireManage(ctx, catalog, dto.Workspace) is { } deny) return deny;
            // A missing or empty format list becomes null, which means every format.
            var formats = dto.Formats is { Length: > 0 }
                ? dto.Formats.Select(f => f.ToLowerInvariant()).ToArray()
                : null;
            // Vector tiles live in the tile cache; clear it wholesale whenever a vector tile might be affected.
            if (formats is null || formats.Any(f => f is "pbf" or "mvt"))
                await cache.InvalidateLayerAsync(dto.Workspace, dto.Layer, ct);
            // A null format clears every raster format of the layer. dto.GridSet is passed through
            // unchanged and may itself be null.
            if (formats is null)
                rasterStore.InvalidateLayer(dto.Workspace, dto.Layer, dto.GridSet, null);
            else
            {
                // pbf and mvt are skipped here because the vector cache was handled above.
                foreach (var format in formats.Where(f => f is not ("pbf" or "mvt")))
                    rasterStore.InvalidateLayer(dto.Workspace, dto.Layer, dto.GridSet, format);
            }
            // Unspecified grid set and formats are echoed back as "(all)".
            return Results.Json(new
            {
                layer = $"{dto.Workspace}:{dto.Layer}", gridSet = dto.GridSet ?? "(all)",
                formats = formats ?? ["(all)"],
            });
        });

        // Deletes cached tiles that turned out empty.
        api.MapPost("/purge-blank", (HttpContext ctx, ICatalog catalog, IRasterTileStore rasterStore,
            PurgeBlankDto? dto) =>
        {
            // The body may be absent, in which case workspace, layer and size limit all take their
            // defaults.
            var workspace = dto?.Workspace;
            if (workspace is not null && WorkspaceAccess.RequireManage(ctx, catalog, workspace) is { } deny)
                return deny;
            if (workspace is null && !ctx.User.IsInRole("Admin"))
                return Results.Forbid();
            // Only the SQLite store can purge. Any other store gets a 200 reply with zero counts
            // and an error field.
            if (rasterStore is not SqliteRasterTileStore sqliteStore)
                return Results.Json(new { removed = 0, bytes = 0, error = "No persistent pyramid store." });
            // The size argument defaults to 200 and is clamped to 1..4096.
            var (removed, bytes) = sqliteStore.PurgeBlank(workspace, dto?.Layer,
                Math.Clamp(dto?.MaxBytes ?? 200, 1, 4096));
            return Results.Json(new
            {
                scope = workspace is null ? "(all)" : $"{workspace}:{dto?.Layer ?? "(all layers)"}",
                removed, bytes,
            });
        });

        // Copies a pyramid onto another node. Runs here, where the data is.
        api.MapPost("/copy", async (HttpContext ctx, ICatalog catalog, IServiceProvider sp,
            INodeRegistry registry, Microsoft.Extensions.Options.IOptions<MapSystem.Orchestrator.OrchestratorOptions> orch,
            CopyDto dto, CancellationToken ct) =>
        {
            // The transfer service is resolved per request and may be unregistered. Without it the
            // reply is 409, with a message naming cluster mode.
            if (sp.GetService(typeof(TilePyramidTransfer)) is not TilePyramidTransfer transfer)
                return Results.Conflict(new { error = "Pyramid copy needs cluster mode (MapSystem:Redis)." });
            if (catalog.ResolveLayer(dto.Workspace, dto.Layer) is null)
                return Results.NotFound($"Layer '{dto.Workspace}:{dto.Layer}' not found.");
            if (WorkspaceAccess.RequireManage(ctx, catalog, dto.Workspace) is { } deny) return deny;
            var pyramid = new PyramidRef(dto.Workspace, dto.Layer, dto.GridSet, dto.Format, dto.Style);
            // A push is refused unless this node has the pyramid's file locally.
            if (transfer.LocalFile(pyramid) is null)
                return Results.BadRequest(new { error = "This node does not hold that pyramid." });

            // The target must appear among live nodes, with its id compared case-insensitively,
            // and it must advertise a base address.
            var target = (await registry.GetLiveNodesAsync(ct)).FirstOrDefault(
                n => string.Equals(n.NodeId, dto.TargetNodeId, StringComparison.OrdinalIgnoreCase));
            if (target is null || string.IsNullOrWhiteSpace(target.BaseAddress))
                return Results.BadRequest(new { error = $"Node '{dto.TargetNodeId}' is not live or advertises no address." });
            // Both addresses go to PushAsync, and without one for this node the peer would have
            // nowhere to fetch from.
            var self = orch.Value.ResolveNodeAddress();
            if (string.IsNullOrWhiteSpace(self))
                return Results.BadRequest(new { error = "This node has no NodeAddress, so peers cannot fetch from it." });

            // A false result becomes 502, because the failure happened on the target node.
            var ok = await transfer.PushAsync(target.BaseAddress, self, pyramid, ct);
            return ok
                ? Results.Json(new { copied = pyramid.Describe(), target = dto.TargetNodeId })
                : Results.Json(new { error = $"{dto.TargetNodeId} could not fetch the pyramid." },
                    statusCode: 502);
        });

        return app;
    }

    /// <summary>
    /// Done and Written are read with Interlocked.Read, which gives an atomic 64-bit read of
    /// counters that may change while the job runs. The download link appears under the same "done"
    /// state the download route checks.
    /// </summary>
    private static object JobView(PmTilesExportService.Job j) => new
    {
        j.Id, j.Workspace, j.Layer, j.MinZoom, j.MaxZoom, j.State, j.Error,
        total = j.Total, done = System.Threading.Interlocked.Read(ref j.Done),
        written = System.Threading.Interlocked.Read(ref j.Written),
        file = j.FileName, bytes = j.FileBytes,
        j.Started, j.Finished,
        download = j.State == "done" ? $"/api/tilecache/pmtiles/{j.Id}/download" : null,
    };

    /// <summary>
    /// GridSet is passed to GridSetRegistry.Find as given, and Reseed becomes the job's Truncate
    /// flag.
    /// </summary>
    public sealed record SeedDto(string Workspace, string Layer, int MinZoom, int MaxZoom,
        double[]? Bbox = null, string[]? Formats = null, string? GridSet = null,
        string? StyleId = null, bool Reseed = false);

    /// <summary>
    /// The zoom bounds are forwarded to Start without checks in the handler.
    /// </summary>
    public sealed record PmTilesExportDto(string Workspace, string Layer, int MinZoom, int MaxZoom);

    /// <summary>
    /// Leaving Formats null or empty clears every format, and leaving GridSet null passes null to
    /// the raster store.
    /// </summary>
    public sealed record ClearDto(string Workspace, string Layer, string[]? Formats = null, string? GridSet = null);

    /// <summary>
    /// Every member is optional, so an empty or missing body purges across all workspaces, which
    /// requires the Admin role.
    /// </summary>
    public sealed record PurgeBlankDto(string? Workspace = null, string? Layer = null, int? MaxBytes = null);

    /// <summary>
    /// The five values from Workspace through Style together identify one pyramid through
    /// PyramidRef.
    /// </summary>
    public sealed record CopyDto(string Workspace, string Layer, string GridSet, string Format,
        string Style, string TargetNodeId);

    /// <summary>
    /// A null GridSets or Formats leaves the current layer value as it is.
    /// </summary>
    public sealed record GridSetSelectionDto(string Workspace, string Layer,
        string[]? GridSets = null, string[]? Formats = null);
}
