/*
 * Registers four GET routes under /maps/{collection}: PNG and JPEG raster tiles, Mapbox vector
 * tiles, and a style.json for map viewers. Each route first parses the collection id into a
 * workspace and a layer, then looks the layer up through the catalog. It checks which service
 * protocols the workspace enables and validates the z/x/y address before rendering, answering 404
 * when any of these fail. Published layer groups render straight from the viewport renderer. A
 * single PNG layer goes through meta-tile slicing unless a base64 CQL filter is given, and JPEG
 * results are kept in the raster tile store under a style-and-stamp key.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Rendering;
using MapSystem.Tiles;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using SkiaSharp;

namespace MapSystem.Ogc;

/// <summary>OGC Maps + Tiles endpoints: raster map tiles and the OGC vector-tile endpoint.</summary>
public static class MapRasterEndpoints
{
    /// <summary>
    /// Returns the same builder, so the call can be chained during startup.
    /// </summary>
    public static IEndpointRouteBuilder MapMapSystemRasterMaps(this IEndpointRouteBuilder app)
    {
        // OGC Maps: GET /maps/{collection}/{z}/{x}/{y}.png
        app.MapGet("/maps/{collection}/{z:int}/{x:int}/{y:int}.png",
            async (HttpContext ctx, ICatalog catalog, IMapRenderer renderer, MetaTileRenderer meta, string collection, int z, int x, int y, string? style, string? s, CancellationToken ct) =>
            {
                // A collection id that does not parse gives a 404 before any catalog lookup.
                var col = OgcShared.ParseCollectionId(collection);
                if (col is null) return Results.NotFound();

                // ws may be null here; the null-conditional test below then fails, and the request
                // falls through to ResolveServable, which yields a 404.
                var ws = catalog.GetWorkspace(col.Value.WorkspaceId);

                // An active LAYER GROUP is rendered straight from the viewport renderer
                // at EPSG:3857, without the meta-tile cache.
                if (ws?.FindLayerGroup(col.Value.LayerId) is { Status: LayerStatus.Published } grp)
                {
                    // The Maps and Tiles flags are passed together as one mask to
                    // IsServiceEnabled.
                    if (!ws.IsServiceEnabled(ServiceProtocols.OgcApiMaps | ServiceProtocols.OgcApiTiles))
                        return Results.NotFound();
                    if (!TileMatrix.IsValid(z, x, y)) return Results.NotFound();
                    var groupBounds = TileMatrix.TileBounds3857(z, x, y);
                    // Groups ignore the style and s parameters and render a 256x256 transparent
                    // PNG with no attribute filter.
                    var groupImage = await renderer.RenderGroupAsync(col.Value.WorkspaceId, grp.Id, groupBounds, 256, 256, "image/png", transparent: true, attributeFilter: null, ct);
                    ctx.Response.Headers.CacheControl = "public, max-age=300";
                    return OgcShared.ConditionalBytes(ctx, groupImage.Content, groupImage.ContentType);
                }

                // A null result leaves ws null, which the next check turns into a 404.
                var resolved = catalog.ResolveServable(col.Value.WorkspaceId, col.Value.LayerId, ServiceProtocols.OgcApiMaps);
                ws = resolved?.Workspace;

                // Maps is OFF: the resource is NOT ADVERTISED at all (WFS-style) — a real
                // 404 on the raster data endpoint.
                if (ws is null || !ws.IsServiceEnabled(ServiceProtocols.OgcApiMaps))
                    return Results.NotFound();
                // The tile address is checked only after the service check.
                if (!TileMatrix.IsValid(z, x, y)) return Results.NotFound();

                // CQL (cascaded GetMap s=<b64>) bypasses the raster cache.
                string? cql = null;
                if (!string.IsNullOrEmpty(s))
                {
                    // Malformed base64 is swallowed and cql stays null, so the request takes the
                    // cached meta-tile path instead of failing.
                    try { cql = Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
                    catch { /* malformed */ }
                }

                // Only the CQL branch leaves result set for the final return; the meta-tile branch
                // returns on its own.
                RenderResult result;
                if (cql is not null)
                {
                    var bounds = TileMatrix.TileBounds3857(z, x, y);
                    result = await renderer.RenderAsync(new RenderRequest(col.Value.WorkspaceId, col.Value.LayerId, bounds, 256, 256, style, "image/png", true, cql), ct);
                    // Filtered tiles are per-request output, so they are marked no-store.
                    ctx.Response.Headers.CacheControl = "no-store";
                }
                else
                {
                    // Meta-tiling: render a whole block once at this zoom, slice 256px —
                    // boundary-accurate labels and seam-free GWC blobs.
                    int originCol = meta.BlockOrigin(x, z), originRow = meta.BlockOrigin(y, z);
                    // The block covers perAxis tiles per side, starting at the origin column and
                    // row.
                    int perAxis = meta.PerAxisForZoom(z);
                    // Traced example: with origin col 8, row 4 and perAxis 4, the far tile is
                    // (11,7). metaBounds takes its west and north edges from tile (8,4) and its
                    // east and south edges from tile (11,7).
                    var blockBounds = TileMatrix.TileBounds3857(z, originCol, originRow);
                    var blockFarBounds = TileMatrix.TileBounds3857(z, originCol + perAxis - 1, originRow + perAxis - 1);
                    // The whole block's world bounds.
                    var metaBounds = new BoundingBox(blockBounds.MinX, blockFarBounds.MinY, blockFarBounds.MaxX, blockBounds.MaxY, 3857);

                    // resolved is non-null here, because a null result already returned 404 above.
                    var styleId = style ?? resolved!.Layer.DefaultStyleId;
                    // The cache stamp invalidates stored blocks when the workspace, layer or style
                    // changes; CachesFormat("png") tells the meta renderer whether to keep the
                    // result.
                    result = await meta.GetTileAsync(col.Value.WorkspaceId, col.Value.LayerId, z, x, y, metaBounds, styleId,
                        OgcShared.CacheStamp(ws, resolved!.Layer, styleId), ct, "WebMercatorQuad",
                        resolved!.Layer.CachesFormat("png"));

                    ctx.Response.Headers.CacheControl = "public, max-age=300";  // content revalidated via the cache stamp
                    return OgcShared.ConditionalBytes(ctx, result.Content, result.ContentType);
                }

                // Only the CQL path reaches here; it returns raw bytes without the conditional
                // handling used elsewhere.
                return Results.Bytes(result.Content, result.ContentType);
            });

        // Maps .jpg — rendered like .png, JPEG-encoded and kept in the tile store.
        app.MapGet("/maps/{collection}/{z:int}/{x:int}/{y:int}.jpg",
            async (HttpContext ctx, ICatalog catalog, IMapRenderer renderer, IRasterTileStore store,
                string collection, int z, int x, int y, string? style, CancellationToken ct) =>
            {
                var parsed = OgcShared.ParseCollectionId(collection);
                if (parsed is null) return Results.NotFound();
                var ws = catalog.GetWorkspace(parsed.Value.WorkspaceId);
                // Unlike the PNG route, a missing workspace gives a 404 at once.
                if (ws is null) return Results.NotFound();
                if (!TileMatrix.IsValid(z, x, y)) return Results.NotFound();

                var bounds = TileMatrix.TileBounds3857(z, x, y);
                // A cached LAYER GROUP jpg renders straight from the viewport
                // renderer (no per-tile mosaic artifacts); anything else goes
                // the store → resolver path.
                var group = ws.FindLayerGroup(parsed.Value.LayerId);
                // A group counts only while it is Published; otherwise the id is treated as a
                // plain layer.
                bool isGroup = group is { Status: LayerStatus.Published };
                // A group is served only where the workspace serves maps or tiles, as on the .png route.
                if (isGroup && !ws.IsServiceEnabled(ServiceProtocols.OgcApiMaps | ServiceProtocols.OgcApiTiles))
                    return Results.NotFound();
                // Groups skip layer resolution, so resolved stays null for them.
                var resolved = isGroup ? null : catalog.ResolveServable(parsed.Value.WorkspaceId, parsed.Value.LayerId, ServiceProtocols.OgcApiMaps);
                if (!isGroup && resolved is null) return Results.NotFound();
                // For a group with no style query, styleId stays null and is used as such in the
                // store key.
                var styleId = style ?? resolved?.Layer.DefaultStyleId;
                // A group's stamp moves with the group and with each member layer and its default style.
                long stamp = resolved is not null ? OgcShared.CacheStamp(ws, resolved.Layer, styleId)
                    : group!.LayerIds.Select(ws.FindLayer).OfType<LayerConfig>()
                        .Aggregate(group.UpdatedUtc.UtcTicks, (acc, l) => unchecked(acc * 31 + OgcShared.CacheStamp(ws, l, l.DefaultStyleId)));
                // The stamp is part of the key, so a changed layer or style misses and re-renders.
                var cached = store.Get(parsed.Value.WorkspaceId, parsed.Value.LayerId, "WebMercatorQuad", z, x, y, "image/jpeg", styleId, stamp);
                // An empty stored array counts as a miss.
                if (cached is { Length: > 0 })
                {
                    ctx.Response.Headers.CacheControl = "public, max-age=300";
                    return OgcShared.ConditionalBytes(ctx, cached, "image/jpeg");
                }
                // JPEG has no alpha, so both render paths request an opaque image.
                RenderResult result = isGroup
                    ? await renderer.RenderGroupAsync(parsed.Value.WorkspaceId, parsed.Value.LayerId, bounds, 256, 256,
                        "image/jpeg", transparent: false, attributeFilter: null, ct)
                    : await renderer.RenderAsync(new RenderRequest(parsed.Value.WorkspaceId, parsed.Value.LayerId, bounds, 256, 256,
                        styleId, "image/jpeg", Transparent: false), ct);
                // For a group, resolved is null, so ?? true makes the tile always stored; layers
                // store only when their config caches jpg.
                if (resolved?.Layer.CachesFormat("jpg") ?? true)  // group: always stored
                    store.Set(parsed.Value.WorkspaceId, parsed.Value.LayerId, "WebMercatorQuad", z, x, y,
                        "image/jpeg", styleId, stamp, result.Content);
                ctx.Response.Headers.CacheControl = "public, max-age=300";
                return OgcShared.ConditionalBytes(ctx, result.Content, result.ContentType);
            });

        // OGC vector tiles: GET /maps/{collection}/{z}/{x}/{y}.pbf
        app.MapGet("/maps/{collection}/{z:int}/{x:int}/{y:int}.pbf", async (
            HttpContext ctx, ICatalog catalog, ITileService tiles,
            string collection, int z, int x, int y, string? cql, CancellationToken ct) =>
        {
            var col = OgcShared.ParseCollectionId(collection);
            if (col is null) return Results.NotFound();

            // Vector tiles resolve the layer against the OgcApiMaps protocol, the same as the
            // raster routes.
            var resolved = catalog.ResolveServable(col.Value.WorkspaceId, col.Value.LayerId, ServiceProtocols.OgcApiMaps);
            var ws = resolved?.Workspace;

            // Maps / vector tiles OFF → the tile DATA resource is NOT ADVERTISED.
            if (ws is null || !ws.IsServiceEnabled(ServiceProtocols.OgcApiMaps | ServiceProtocols.OgcApiTiles))
                return Results.NotFound();
            if (!TileMatrix.IsValid(z, x, y)) return Results.NotFound();
            // Outside the layer's zoom range the route answers with an empty, cacheable tile
            // rather than a 404.
            if (z < resolved!.Layer.MinZoom || z > resolved.Layer.MaxZoom)
            {
                ctx.Response.Headers.CacheControl = "public, max-age=300";
                return Results.Bytes(Array.Empty<byte>(), "application/vnd.mapbox-vector-tile");
            }

            // cql_filter is authenticated — anonymous ?cql_filter= is NEVER forwarded.
            var effectiveCql = !string.IsNullOrWhiteSpace(cql) && (ctx.User.IsInRole("Admin") || ctx.User.IsInRole("Editor"))
                ? cql : null;

            // TileContent turns the tile service result into the response.
            var result = await tiles.GetTileAsync(new TileRequest(col.Value.WorkspaceId, col.Value.LayerId, z, x, y, effectiveCql), ct);
            ctx.Response.Headers.CacheControl = "public, max-age=300";
            return OgcShared.TileContent(ctx, result);
        });

        // Map-viewer wiring: a style.json per map, built from the layer's style definition
        // (or the default style) and cached per style revision.
        app.MapGet("/maps/{collection}/style.json", (
            HttpContext ctx, ICatalog catalog,
            string collection, string? style) =>
        {
            var col = OgcShared.ParseCollectionId(collection);
            if (col is null) return Results.NotFound();
            var resolved = catalog.ResolveServable(col.Value.WorkspaceId, col.Value.LayerId, ServiceProtocols.OgcApiMaps);
            if (resolved is null) return Results.NotFound();

            // An empty style query is treated as absent and falls back to the layer's default
            // style.
            var styleId = !string.IsNullOrEmpty(style) ? style : resolved.Layer.DefaultStyleId;
            var workspace = resolved.Workspace;
            // A null style id or an unknown style leaves native null, which leads to
            // MapStyle.Default.
            var styleCfg = styleId is null ? null : workspace.FindStyle(styleId);
            var native = styleCfg?.Definition;

            // An unknown style contributes 0 ticks, so all such requests share one entry per
            // workspace and style id. Editing a style changes its ticks and so its key.
            var cacheKey = $"{col.Value.WorkspaceId}:{styleId}:{(styleCfg is not null ? styleCfg.UpdatedUtc.UtcTicks : 0L)}";
            if (!StyleJsonCache.TryGetValue(cacheKey, out var json))
            {
                MapStyle mapStyle;
                try
                {
                    // A definition that deserializes to null or throws is replaced by the default
                    // style.
                    mapStyle = !string.IsNullOrWhiteSpace(native)
                        ? JsonSerializer.Deserialize<MapStyle>(native, StyleJsonRead) ?? MapStyle.Default
                        : MapStyle.Default;
                }
                catch
                {
                    mapStyle = MapStyle.Default;
                }

                json = JsonSerializer.Serialize(mapStyle, StyleJsonWrite);
                // To bound memory, the whole cache is dropped once it holds more than 2048
                // entries, and entries rebuild on demand.
                if (StyleJsonCache.Count > 2048)
                    StyleJsonCache.Clear();
                StyleJsonCache[cacheKey] = json;
            }

            // style.json gets a shorter max-age than tiles.
            ctx.Response.Headers.CacheControl = "public, max-age=60";
            return Results.Content(json, "application/json");
        });

        return app;
    }

    // Serialized style.json per (workspace:style:style updated-ticks), so repeated requests
    // need no per-request serialize.
    private static readonly ConcurrentDictionary<string, string> StyleJsonCache = new();
    /// <summary>
    /// Case-insensitive reading lets stored definitions bind whatever their property casing.
    /// </summary>
    private static readonly JsonSerializerOptions StyleJsonRead = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Output uses camelCase names and omits null properties.
    /// </summary>
    private static readonly JsonSerializerOptions StyleJsonWrite = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };
}
