/*
 * Serves TileJSON 3.0.0 for a collection that is servable through OGC API Tiles. It builds
 * versioned WebMercatorQuad tile URL templates, either on the configured tile domains or on the
 * request host, and pairs them with the layer's zoom range and bounds.
 */
namespace MapSystem.Ogc.Ows;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using MapSystem.Tiles;

public static class TileJsonEndpoints
{
    public static IEndpointRouteBuilder MapTileJson(this IEndpointRouteBuilder app, string basePath = "/ogc")
    {
        app.MapGet(basePath + "/collections/{collectionId}/tilejson", (HttpContext ctx, ICatalog catalog, IOptions<TilesOptions> options, string collectionId) =>
        {
            var scoped = OgcShared.ResolveScopedLayer(collectionId, OgcShared.Scope(ctx));
            // Layers that are not enabled for OgcApiTiles return 404, as do unknown ids.
            var layer = scoped is null ? null : catalog.ResolveServable(scoped.Value.WorkspaceId, scoped.Value.LayerId, ServiceProtocols.OgcApiTiles);
            if (layer is null) return Results.NotFound();
            // The id is rebuilt from the resolved workspace and layer so that tile URLs use that
            // form however the request spelled it.
            collectionId = OgcShared.CollectionId(scoped!.Value.WorkspaceId, scoped.Value.LayerId);
            // The version segment is the Unix-seconds value of UpdatedUtc, so URLs change whenever
            // the layer is updated. An update 100 seconds after the epoch gives v100. Doubled
            // braces emit literal {z}, {x} and {y}.
            var path = $"{basePath}/collections/{collectionId}/tiles/WebMercatorQuad/v{layer.Layer.UpdatedUtc.ToUnixTimeSeconds()}/{{z}}/{{x}}/{{y}}";
            var domains = options.Value.TileDomains;
            // A trailing slash is trimmed from each domain before the path is appended. Without
            // configured domains, one URL on the request host is used.
            var tiles = domains.Count > 0
                ? domains.Select(d => d.TrimEnd('/') + path).ToArray()
                : new[] { $"{ctx.Request.Scheme}://{ctx.Request.Host}{path}" };
            var extent = layer.Layer.Extent ?? BoundingBox.World;
            return Results.Json(new
            {
                tilejson = "3.0.0",
                name = layer.Layer.Title.Resolve(layer.Workspace.DefaultLanguage, "tr"),
                tiles,
                minzoom = layer.Layer.MinZoom,
                maxzoom = layer.Layer.MaxZoom,
                bounds = new[] { extent.MinX, extent.MinY, extent.MaxX, extent.MaxY },
                format = "pbf",
                vector_layers = new[] { new { id = layer.Layer.Id } },
            });
        });
        return app;
    }
}
