/*
 * Serves OGC API - Tiles metadata for one tile matrix set, WebMercatorQuad. Map registers routes
 * for the set list, its definition, a tileset list over catalog layers offering this protocol, and
 * per-collection tileset documents. Each handler builds a JsonObject, makes every link absolute
 * through Link, and returns it through Json. Collection routes find layers through the resolve
 * delegate and answer 404 when it yields null or the layer is not servable for tiles.
 * TilesetSummary and Limits turn a layer's extent and zoom range into per-level row and column
 * bounds, and InRange checks a tile address against the same grid.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

/// <summary>OGC API - Tiles: geodata tilesets over the web Mercator tile set.</summary>
internal static class OgcApiTiles
{
    /// <summary>
    /// The only tile matrix set accepted anywhere here; InRange compares it ordinally and the
    /// routes with ==, so the case must match exactly.
    /// </summary>
    public const string Tms = "WebMercatorQuad";
    public const string TmsUri = "http://www.opengis.net/def/tilematrixset/OGC/1.0/WebMercatorQuad";

    // RFC 8288 link relations per /req/core/tilesets-list and .../tileset-uri.
    public const string RelTilesetsVector = "http://www.opengis.net/def/rel/ogc/1.0/tilesets-vector";
    public const string RelTilingScheme = "http://www.opengis.net/def/rel/ogc/1.0/tiling-scheme";
    public const string RelTilingSchemes = "http://www.opengis.net/def/rel/ogc/1.0/tiling-schemes";
    /// <summary>
    /// Top level of the grid, so Definition emits 25 levels, 0 through 24, and InRange rejects any
    /// z above it.
    /// </summary>
    public const int MaxZoom = 24;
    // Google/OSM tile grid ("well-known scale set" GoogleMapsCompatible): scale
    // 5.59082264028717E8 at level 0, halving per level, origin at the WebMercator
    // corner.
    private const double Origin = 2.00375083427892e+07;
    private const double Z0Scale = 5.59082264028717e+08;
    private const double Z0Cell = 156543.033928041;

    /// <summary>
    /// Returns true only for this matrix set with z, col and row inside the grid; at z = 2 the grid
    /// is 4 by 4, so col 3 passes and col 4 fails.
    /// </summary>
    public static bool InRange(string tms, int z, int col, int row)
    {
        if (!string.Equals(tms, Tms, StringComparison.Ordinal) || z < 0 || z > MaxZoom)
        {
            return false;
        }

        // A long shift gives the matrix side 2^z; col and row must be strictly below it.
        var n = 1L << z;
        return col >= 0 && row >= 0 && col < n && row < n;
    }

    public static void Map(
        RouteGroupBuilder group,
        string basePath,
        Func<HttpContext, ICatalog, string, ResolvedLayer?> resolve)
    {
        // Only one matrix set is listed, with a self link to its definition route.
        group.MapGet("/tileMatrixSets", (HttpContext ctx) => Json(new JsonObject
        {
            ["tileMatrixSets"] = new JsonArray(new JsonObject
            {
                ["id"] = Tms,
                ["title"] = "Google Maps Compatible for the World",
                ["uri"] = TmsUri,
                ["links"] = new JsonArray(Link(ctx, $"{basePath}/tileMatrixSets/WebMercatorQuad", "self", "application/json", Tms)),
            }),
            ["links"] = new JsonArray(Link(ctx, $"{basePath}/tileMatrixSets", "self", "application/json", "Tile matrix sets")),
        }));

        // 7.6 Get tiling scheme GoogleMapsCompatible
        group.MapGet("/tileMatrixSets/{tileMatrixSetId}", (HttpContext ctx, string tileMatrixSetId) =>
            tileMatrixSetId == Tms ? Json(Definition()) : Results.NotFound());

        // 10.2.2 /conf/core: tilesets
        group.MapGet("/tiles", (HttpContext ctx, ICatalog catalog) =>
        {
            // A null scope lists layers from every workspace; otherwise only layers whose
            // workspace id equals the scope are listed.
            var scope = OgcShared.Scope(ctx);
            var tilesets = new JsonArray();
            foreach (var r in catalog.LayersWithProtocol(ServiceProtocols.OgcApiTiles).Where(r => scope is null || r.Workspace.Id == scope))
            {
                tilesets.Add(TilesetSummary(ctx, basePath, r));
            }

            return Json(new JsonObject { ["tilesets"] = tilesets, ["links"] = new JsonArray(Link(ctx, $"{basePath}/tiles", "self", "application/json", "Tilesets")) });
        });

        // /conf/geodata-tilesets | /conf/dataset-tilesets
        group.MapGet("/collections/{collectionId}/tiles", (HttpContext ctx, ICatalog catalog, string collectionId) =>
        {
            // The delegate decides how a collection id maps to a layer; null or a layer not
            // servable for this protocol both give 404.
            var r = resolve(ctx, catalog, collectionId);
            if (r is null || !r.IsServable(ServiceProtocols.OgcApiTiles))
            {
                return Results.NotFound();
            }

            var id = OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id);
            return Json(new JsonObject
            {
                ["tilesets"] = new JsonArray(TilesetSummary(ctx, basePath, r)),
                ["links"] = new JsonArray(
                    Link(ctx, $"{basePath}/collections/{id}/tiles", "self", "application/json", "Tilesets"),
                    Link(ctx, $"{basePath}/collections/{id}", "collection", "application/json", "The collection")),
            });
        });

        group.MapGet("/collections/{collectionId}/tiles/{tileMatrixSetId}", (HttpContext ctx, ICatalog catalog, string collectionId, string tileMatrixSetId) =>
        {
            var r = resolve(ctx, catalog, collectionId);
            // Unlike the list route, this one also answers 404 for any matrix set id other than
            // Tms.
            if (r is null || !r.IsServable(ServiceProtocols.OgcApiTiles) || tileMatrixSetId != Tms)
            {
                return Results.NotFound();
            }

            var id = OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id);
            var doc = TilesetSummary(ctx, basePath, r);
            // Replaces the summary's title, which is the collection id, with the layer's localized
            // title.
            doc["title"] = r.Layer.Title.Resolve(r.Workspace.DefaultLanguage, "tr");
            ((JsonArray)doc["links"]!).Add(Link(ctx, $"{basePath}/collections/{id}", "collection", "application/json", "The collection"));
            // A layer with no extent is reported as the whole world, with corners in CRS84
            // longitude and latitude order.
            var ext = r.Layer.Extent ?? MapSystem.Core.Domain.BoundingBox.World;
            doc["boundingBox"] = new JsonObject
            {
                ["lowerLeft"] = new JsonArray((JsonNode)ext.MinX, (JsonNode)ext.MinY),
                ["upperRight"] = new JsonArray((JsonNode)ext.MaxX, (JsonNode)ext.MaxY),
                ["crs"] = "http://www.opengis.net/def/crs/OGC/1.3/CRS84",
            };
            return Json(doc);
        });
    }

    private static JsonObject TilesetSummary(HttpContext ctx, string basePath, ResolvedLayer r)
    {
        var id = OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id);
        // Doubled braces in the interpolated string produce literal {tileMatrix}, {tileCol} and
        // {tileRow} placeholders, and the templated flag tells clients to fill them in.
        var mvt = Link(ctx, $"{basePath}/collections/{id}/tiles/{Tms}/{{tileMatrix}}/{{tileCol}}/{{tileRow}}", "item", "application/vnd.mapbox-vector-tile", "Mapbox vector tiles");
        mvt["templated"] = true;
        return new JsonObject
        {
            ["title"] = id,
            ["dataType"] = "vector",
            ["crs"] = "http://www.opengis.net/def/crs/EPSG/0/3857",
            ["tileMatrixSetId"] = Tms,
            ["tileMatrixSetURI"] = TmsUri,
            ["tileMatrixSetLimits"] = Limits(r),
            ["links"] = new JsonArray(
                Link(ctx, $"{basePath}/collections/{id}/tiles/{Tms}", "self", "application/json", "Tileset"),
                Link(ctx, $"{basePath}/tileMatrixSets/WebMercatorQuad", RelTilingScheme, "application/json", "Tile matrix set definition"),
                mvt),
        };
    }

    /// <summary>Tile extents per zoom for the layer's declared range (7.4.4).</summary>
    private static JsonArray Limits(ResolvedLayer r)
    {
        // Uses the same whole-world fallback as the tileset document, with extent values read as
        // degrees.
        var ext = r.Layer.Extent ?? BoundingBox.World;
        var minZ = Math.Clamp(r.Layer.MinZoom, 0, MaxZoom);
        // maxZ is clamped to at least minZ, so the array always has one entry or more; MinZoom 5
        // with MaxZoom 3 yields only level 5.
        var maxZ = Math.Clamp(r.Layer.MaxZoom, minZ, MaxZoom);
        var arr = new JsonArray();
        for (var z = minZ; z <= maxZ; z++)
        {
            var n = 1 << z;
            var col0 = Col(ext.MinX);
            var col1 = Col(ext.MaxX);
            // Rows count down from the top edge, so the northern edge MaxY gives the minimum row
            // and MinY the maximum.
            var row0 = Row(ext.MaxY);
            var row1 = Row(ext.MinY);
            arr.Add(new JsonObject
            {
                ["tileMatrix"] = z.ToString(CultureInfo.InvariantCulture),
                ["minTileRow"] = row0,
                ["maxTileRow"] = row1,
                ["minTileCol"] = col0,
                ["maxTileCol"] = col1,
            });

            // Example: longitude 0 at z = 1 gives 180 / 360 * 2 = 1, so column 1; longitude 180
            // gives 2, which is clamped to the last column, 1.
            int Col(double lon) => Math.Clamp((int)Math.Floor((lon + 180.0) / 360.0 * n), 0, n - 1);
            int Row(double lat)
            {
                // Latitude is held to the Web Mercator limit so the log stays finite near the
                // poles; latitude 0 gives log(1) = 0 and row n / 2, which is row 1 at z = 1.
                lat = Math.Clamp(lat, -85.05112878, 85.05112878) * Math.PI / 180.0;
                return Math.Clamp((int)Math.Floor((1.0 - Math.Log(Math.Tan(lat) + 1.0 / Math.Cos(lat)) / Math.PI) / 2.0 * n), 0, n - 1);
            }
        }

        return arr;
    }

    private static JsonObject Definition()
    {
        var levels = new JsonArray();
        for (var z = 0; z <= MaxZoom; z++)
        {
            // Matrix side per level; level 24 gives 16777216 tiles across and down.
            var pow = 1L << z;
            // Scale denominator and cell size halve at each level, starting from the level-0
            // values, and the origin is the top-left corner of the square world.
            levels.Add(new JsonObject
            {
                ["id"] = z.ToString(CultureInfo.InvariantCulture),
                ["scaleDenominator"] = Z0Scale / pow,
                ["cellSize"] = Z0Cell / pow,
                ["cornerOfOrigin"] = "topLeft",
                ["pointOfOrigin"] = new JsonArray((JsonNode)(-Origin), Origin),
                ["tileWidth"] = 256,
                ["tileHeight"] = 256,
                ["matrixWidth"] = pow,
                ["matrixHeight"] = pow,
            });
        }

        return new JsonObject
        {
            ["id"] = Tms,
            ["title"] = "Google Maps Compatible for the World",
            ["uri"] = TmsUri,
            ["crs"] = "http://www.opengis.net/def/crs/EPSG/0/3857",
            ["orderedAxes"] = new JsonArray("X", "Y"),
            ["wellKnownScaleSet"] = "http://www.opengis.net/def/wkss/OGC/1.0/GoogleMapsCompatible",
            ["tileMatrices"] = levels,
        };
    }

    /// <summary>
    /// The href is built from the request's scheme, host and PathBase, so links stay absolute and
    /// keep any base path the app is mounted under.
    /// </summary>
    private static JsonObject Link(HttpContext ctx, string path, string rel, string type, string title) => new()
    {
        ["href"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{path}",
        ["rel"] = rel,
        ["type"] = type,
        ["title"] = title,
    };

    /// <summary>
    /// Serializes the object once and returns it as text with an application/json content type.
    /// </summary>
    private static IResult Json(JsonObject o) => Results.Text(o.ToJsonString(), "application/json");

    /// <summary>
    /// Conformance class URIs for the tiles part, seven entries covering core, tileset, tilesets
    /// list, geodata and dataset tilesets, vector tiles and OpenAPI 3.0.
    /// </summary>
    public static readonly string[] Conformance =
    [
        "http://www.opengis.net/spec/ogcapi-tiles-1/1.0/conf/core",
        "http://www.opengis.net/spec/ogcapi-tiles-1/1.0/conf/tileset",
        "http://www.opengis.net/spec/ogcapi-tiles-1/1.0/conf/tilesets-list",
        "http://www.opengis.net/spec/ogcapi-tiles-1/1.0/conf/geodata-tilesets",
        "http://www.opengis.net/spec/ogcapi-tiles-1/1.0/conf/dataset-tilesets",
        "http://www.opengis.net/spec/ogcapi-tiles-1/1.0/conf/mvt",
        "http://www.opengis.net/spec/ogcapi-tiles-1/1.0/conf/oas30",
    ];
}
