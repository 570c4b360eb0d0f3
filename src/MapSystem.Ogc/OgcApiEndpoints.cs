/*
 * Registers an OGC API route group under one base path: a landing page, a conformance list,
 * collection listing and detail, two XYZ vector tile routes and a style list. Collections are
 * catalog layers offered over WFS or WMTS, narrowed to the request scope from OgcShared.Scope and
 * described by the private Collection and Link helpers, which build absolute hrefs from the
 * request. The private Resolve method is passed to OgcApiFeatures.Map and OgcApiTiles.Map, so
 * those routes share its scope and published-status check. The two tile routes run their own
 * scope, workspace, range and servability checks before fetching from ITileService.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Tiles;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

/// <summary>OGC API – Features Part 1 + Tiles: collections, conformance, landing.</summary>
public static class OgcApiEndpoints
{
    /// <summary>
    /// Returns the same builder so calls can be chained; basePath feeds both MapGroup and every
    /// link, so hrefs match the registered routes.
    /// </summary>
    public static IEndpointRouteBuilder MapOgcApi(this IEndpointRouteBuilder app, string basePath = "/ogc")
    {
        var group = app.MapGroup(basePath);

        // With the default basePath "/ogc", the conformance link path is "/ogc/conformance",
        // prefixed by the request scheme and host in Link.
        group.MapGet("/", (HttpContext ctx) => Results.Json(new
        {
            title = "MapSystem OGC API",
            description = "High-performance OGC services for connected spatial data sources.",
            links = new object[]
            {
                Link(ctx, basePath + "/", "self", "application/json", "This document"),
                Link(ctx, basePath + "/api", "service-desc", "application/vnd.oai.openapi+json;version=3.0", "API definition (OpenAPI 3.0)"),
                Link(ctx, basePath + "/conformance", "conformance", "application/json", "Conformance classes"),
                Link(ctx, basePath + "/collections", "data", "application/json", "Collections"),
                Link(ctx, basePath + "/tiles", "http://www.opengis.net/def/rel/ogc/1.0/tilesets-vector", "application/json", "Vector tilesets"),
                Link(ctx, basePath + "/tileMatrixSets", "http://www.opengis.net/def/rel/ogc/1.0/tiling-schemes", "application/json", "Tile matrix sets")
            }
        }));

        // Tile conformance classes are appended and Distinct drops any URI already in the fixed
        // list, so each class appears once.
        group.MapGet("/conformance", () => Results.Json(new
        {
            conformsTo = new[]
            {
                "http://www.opengis.net/spec/ogcapi-common-1/1.0/conf/core",
                "http://www.opengis.net/spec/ogcapi-common-2/1.0/conf/collections",
                "http://www.opengis.net/spec/ogcapi-features-1/1.0/conf/core",
                "http://www.opengis.net/spec/ogcapi-features-1/1.0/conf/geojson",
                "http://www.opengis.net/spec/ogcapi-features-1/1.0/conf/oas30"
            }.Concat(OgcApiTiles.Conformance).Distinct().ToArray()
        }));

        group.MapGet("/collections", (HttpContext ctx, ICatalog catalog) =>
        {
            // The raw Accept-Language header is passed unparsed to the title and abstract
            // resolution in Collection.
            var lang = ctx.Request.Headers.AcceptLanguage.ToString();
            var scope = OgcShared.Scope(ctx);
            // WFS layers come first, and DistinctBy keeps the first record per collection id, so a
            // layer offered over both WFS and WMTS is listed once, from its WFS entry. A null
            // scope lets every workspace through. The query is lazy and runs when the JSON is
            // written.
            var collections = catalog
                .LayersWithProtocol(ServiceProtocols.Wfs)
                .Concat(catalog.LayersWithProtocol(ServiceProtocols.Wmts))
                .DistinctBy(r => OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id))
                .Where(r => scope is null || r.Workspace.Id == scope)
                .Select(r => Collection(ctx, basePath, r, lang));
            return Results.Json(new
            {
                links = new object[] { Link(ctx, basePath + "/collections", "self", "application/json", "Collections") },
                collections
            });
        });

        group.MapGet("/collections/{collectionId}", (HttpContext ctx, ICatalog catalog, string collectionId) =>
        {
            // Resolve returns null for an unknown, out-of-scope or unpublished layer; the detail
            // route then also needs WFS or WMTS to be servable, otherwise it answers 404.
            var r = Resolve(ctx, catalog, collectionId);
            if (r == null || (!r.IsServable(ServiceProtocols.Wfs) && !r.IsServable(ServiceProtocols.Wmts)))
                return Results.NotFound();
            var lang = ctx.Request.Headers.AcceptLanguage.ToString();
            return Results.Json(Collection(ctx, basePath, r, lang));
        });

        // These feature and tile routes receive Resolve as a delegate, so they apply the same
        // scope and Published filter as the detail route.
        OgcApiFeatures.Map(group, basePath, Resolve);
        OgcApiTiles.Map(group, basePath, Resolve);

        // XYZ vector tile by tile matrix set — /{tileMatrixSetId}/{z}/{x}/{y}.
        group.MapGet("/collections/{collectionId}/tiles/{tileMatrixSetId}/{z:int}/{x:int}/{y:int}", async (
            HttpContext ctx, ICatalog catalog, ITileService tiles,
            string collectionId, string tileMatrixSetId, int z, int x, int y, CancellationToken ct) =>
        {
            // This route does not call Resolve; it checks scope, WMTS enablement on the workspace,
            // the coordinate range for the matrix set, and WMTS servability, and each failed check
            // gives 404.
            var scoped = OgcShared.ResolveScopedLayer(collectionId, OgcShared.Scope(ctx));
            if (scoped is null) return Results.NotFound();
            var ws = catalog.GetWorkspace(scoped.Value.WorkspaceId);
            if (ws?.IsServiceEnabled(ServiceProtocols.Wmts) != true) return Results.NotFound();
            if (!OgcApiTiles.InRange(tileMatrixSetId, z, x, y)) return Results.NotFound();
            if (catalog.ResolveServable(scoped.Value.WorkspaceId, scoped.Value.LayerId, ServiceProtocols.Wmts) is null)
                return Results.NotFound();

            var tile = await tiles.GetTileAsync(
                new TileRequest(scoped.Value.WorkspaceId, scoped.Value.LayerId, z, x, y), ct);
            // An empty tile is answered with zero bytes and the vector tile content type, and no
            // tile headers are set.
            if (tile.IsEmpty)
                return Results.Bytes(ReadOnlyMemory<byte>.Empty, "application/vnd.mapbox-vector-tile");
            OgcShared.SetTileResponseHeaders(ctx, tile);
            return OgcShared.TileContent(ctx, tile);
        });

        // Immutable-path companion: /tiles/WebMercatorQuad/v{version}/{z}/{x}/{y}. {version} is a
        // cache-busting token only and is ignored when serving; the response is marked immutable.
        group.MapGet("/collections/{collectionId}/tiles/WebMercatorQuad/v{version}/{z:int}/{x:int}/{y:int}", async (
            HttpContext ctx, ICatalog catalog, ITileService tiles,
            string collectionId, string version, int z, int x, int y, CancellationToken ct) =>
        {
            // Same check chain as the route above, but the matrix set is fixed to WebMercatorQuad
            // and version never reaches the tile request.
            var scoped = OgcShared.ResolveScopedLayer(collectionId, OgcShared.Scope(ctx));
            if (scoped is null) return Results.NotFound();
            var ws = catalog.GetWorkspace(scoped.Value.WorkspaceId);
            if (ws?.IsServiceEnabled(ServiceProtocols.Wmts) != true) return Results.NotFound();
            if (!OgcApiTiles.InRange("WebMercatorQuad", z, x, y)) return Results.NotFound();
            if (catalog.ResolveServable(scoped.Value.WorkspaceId, scoped.Value.LayerId, ServiceProtocols.Wmts) is null)
                return Results.NotFound();

            var tile = await tiles.GetTileAsync(
                new TileRequest(scoped.Value.WorkspaceId, scoped.Value.LayerId, z, x, y), ct);
            if (tile.IsEmpty)
                return Results.Bytes(ReadOnlyMemory<byte>.Empty, "application/vnd.mapbox-vector-tile");
            // Differs from the plain XYZ route only in which header helper is called here.
            OgcShared.SetImmutableTileResponseHeaders(ctx, tile);
            return OgcShared.TileContent(ctx, tile);
        });

        group.MapGet("/styles", (HttpContext ctx, ICatalog catalog) =>
        {
            var scope = OgcShared.Scope(ctx);
            // Style ids join workspace and style ids with a colon. Titles resolve from the
            // workspace default language with "tr" as the second argument; Accept-Language is not
            // read here.
            var styles = catalog.Workspaces
                .Where(w => scope is null || w.Id == scope)
                .SelectMany(w => w.Styles.Select(s => new
                {
                    id = w.Id + ":" + s.Id,
                    title = s.Title.Resolve(w.DefaultLanguage, "tr"),
                    isInspireDefault = s.IsInspireDefault
                }));
            return Results.Json(new { styles });
        });

        return app;
    }

    // Resolves an active layer; the request's scope is applied here too.
    private static ResolvedLayer? Resolve(HttpContext ctx, ICatalog catalog, string collectionId)
    {
        // A collection id that ResolveScopedLayer rejects short-circuits to null without a catalog
        // lookup.
        var scoped = OgcShared.ResolveScopedLayer(collectionId, OgcShared.Scope(ctx));
        var resolved = scoped is null ? null : catalog.ResolveLayer(scoped.Value.WorkspaceId, scoped.Value.LayerId);
        // Only a layer whose Status is Published is returned; a null layer or any other status
        // yields null.
        return resolved?.Layer is { Status: LayerStatus.Published } ? resolved : null;
    }

    private static object Collection(HttpContext ctx, string basePath, ResolvedLayer r, string lang)
    {
        var id = OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id);
        // A layer without an extent is reported with BoundingBox.World; the bbox is written as
        // MinX, MinY, MaxX, MaxY in CRS84.
        var b = r.Layer.Extent ?? BoundingBox.World;
        return new
        {
            id,
            title = r.Layer.Title.Resolve(lang, r.Workspace.DefaultLanguage),
            description = r.Layer.Abstract.Resolve(lang, r.Workspace.DefaultLanguage),
            extent = new { spatial = new { bbox = new[] { new[] { b.MinX, b.MinY, b.MaxX, b.MaxY } }, crs = "http://www.opengis.net/def/crs/OGC/1.3/CRS84" } },
            itemType = "feature",
            crs = new[] { "http://www.opengis.net/def/crs/OGC/1.3/CRS84" },
            links = new object[]
            {
                Link(ctx, basePath + "/collections/" + id, "self", "application/json", "Collection"),
                Link(ctx, basePath + "/collections/" + id + "/items", "items", "application/geo+json", "Features"),
                Link(ctx, basePath + "/collections/" + id + "/tiles/WebMercatorQuad/{z}/{x}/{y}", "tiles", "application/vnd.mapbox-vector-tile", "Vector tiles (XYZ)"),
                Link(ctx, basePath + "/collections/" + id + "/tiles", "http://www.opengis.net/def/rel/ogc/1.0/tilesets-vector", "application/json", "Vector tilesets")
            }
        };
    }

    /// <summary>
    /// The href joins the request scheme, host and the given path, so links follow the host the
    /// client used.
    /// </summary>
    private static object Link(HttpContext ctx, string path, string rel, string type, string title)
        => new { href = $"{ctx.Request.Scheme}://{ctx.Request.Host}{path}", rel, type, title };
}
