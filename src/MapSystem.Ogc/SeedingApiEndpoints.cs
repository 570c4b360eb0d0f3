using System.Text.Json;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Rendering;
using MapSystem.Tiles.Cache;
using MapSystem.Tiles.GridSets;
using MapSystem.Tiles.Seeding;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

/// <summary>
/// Seeding + cache admin API: enqueue a job (jobId + estimated tile count), poll progress, truncate a
/// layer's cache. Truncation requires manage rights on the workspace.
/// </summary>
public static class SeedingApiEndpoints
{
    public static IEndpointRouteBuilder MapMapSystemSeedingApi(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api").DisableAntiforgery();

        api.MapPost("/seed", async (ICatalog catalog, ISeedQueue queue, ISeedProgressStore progress, SeedRequestDto dto, CancellationToken ct) =>
        {
            var layer = catalog.ResolveLayer(dto.Workspace, dto.Layer);
            if (layer is null) return Results.NotFound($"Layer '{dto.Workspace}:{dto.Layer}' not found.");
            if (dto.MinZoom < 0 || dto.MaxZoom < dto.MinZoom || dto.MaxZoom > 30)
                return Results.BadRequest("Invalid zoom range.");

            BoundingBox? bbox = dto.Bbox is { Length: 4 } b ? new BoundingBox(b[0], b[1], b[2], b[3]) : null;

            var job = new SeedJob
            {
                WorkspaceId = dto.Workspace,
                LayerId = dto.Layer,
                MinZoom = dto.MinZoom,
                MaxZoom = dto.MaxZoom,
                Bbox = bbox,
            };

            var estimated = SeedWorker.CountTiles(bbox ?? BoundingBox.World, dto.MinZoom, dto.MaxZoom);
            if (estimated > SeedWorker.MaxTilesPerJob)
                return Results.BadRequest($"Job too large ({estimated} tiles > {SeedWorker.MaxTilesPerJob}). Narrow the bbox or zoom range.");

            // Report initial progress before enqueueing so a client polling right after this call sees a non-null status.
            await progress.ReportAsync(new SeedProgress(job.JobId, 0, estimated, false, null), ct);
            await queue.EnqueueAsync(job, ct);
            return Results.Json(new { jobId = job.JobId, estimatedTiles = estimated });
        });

        api.MapGet("/seed/{jobId}", async (ISeedProgressStore progress, string jobId, CancellationToken ct) =>
        {
            var p = await progress.GetAsync(jobId, ct);
            return p is null ? Results.NotFound() : Results.Json(p);
        });

        api.MapPost("/truncate", async (HttpContext ctx, ICatalog catalog, ITileCache cache, IRasterTileStore rasterStore, TruncateDto dto, CancellationToken ct) =>
        {
            var layer = catalog.ResolveLayer(dto.Workspace, dto.Layer);
            if (layer is null) return Results.NotFound($"Layer '{dto.Workspace}:{dto.Layer}' not found.");
            if (WorkspaceAccess.RequireManage(ctx, catalog, dto.Workspace) is { } deny) return deny;

            // Invalidate both the wire-compressed blob cache (per-(format,grid)) and the raw
            // raster store — WMTS/XYZ serve from the raster store, so truncating only the
            // blobs left tiles rendering from the still-warm raster cache.
            await cache.InvalidateLayerAsync(dto.Workspace, dto.Layer, ct);
            rasterStore.InvalidateLayer(dto.Workspace, dto.Layer);
            return Results.Json(new { truncated = dto.Workspace + ":" + dto.Layer });
        });

        return app;
    }

    public sealed record SeedRequestDto(string Workspace, string Layer, int MinZoom, int MaxZoom, double[]? Bbox);
    public sealed record TruncateDto(string Workspace, string Layer);
}
