using System.Globalization;
using System.Text.Json.Nodes;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

/// <summary>OGC API - Features Part 1 "core" (v1.0.3): the collection's feature list, a single
/// feature and the service's OpenAPI definition. Shared plumbing lives in
/// <see cref="OgcShared"/>.</summary>
internal static class OgcApiFeatures
{
    public const int DefaultLimit = 1000, MaxLimit = 50000;

    /// <summary>How many features a non-native-paging source (shapefile, oracle) is scanned
    /// through for one page. Past the budget the request fails fast instead of re-reading the
    /// store page after page; bbox prunes the scan, so narrowing the box is the fix.</summary>
    public const int ScanBudget = 250000;

    public const string Crs84 = "http://www.opengis.net/def/crs/OGC/1.3/CRS84";
    public const string GeoJsonType = "application/geo+json";
    public const string OpenApiType = "application/vnd.oai.openapi+json;version=3.0";

    /// <summary>
    /// These are the parameters the items route reads. Anything else is answered with 400 there.
    /// </summary>
    static readonly HashSet<string> ItemsParams = new(StringComparer.OrdinalIgnoreCase)
        { "limit", "offset", "bbox", "bbox-crs", "datetime", "elevation", "f" };
    static readonly HashSet<string> ItemParams = new(StringComparer.OrdinalIgnoreCase) { "f" };

    public static void Map(RouteGroupBuilder group, string basePath,
        Func<HttpContext, ICatalog, string, ResolvedLayer?> resolve)
    {
        group.MapGet("/collections/{collectionId}/items", async (HttpContext ctx, ICatalog catalog,
            IDataStoreFactory factory, string collectionId, CancellationToken ct) =>
        {
            // An unknown collection and one not servable over OGC give the same 404, so neither is
            // distinguished to the caller.
            if (resolve(ctx, catalog, collectionId) is not { } r || !r.IsServable(ServiceProtocols.OgcApiFeatures))
                return NotFound("Collection not found.");
            var q = ctx.Request.Query;
            // Any parameter outside the known set is rejected and never ignored. The check is
            // case-insensitive, so "LIMIT" is accepted as limit.
            var unknown = q.Keys.FirstOrDefault(k => !ItemsParams.Contains(k));
            if (unknown is not null) return BadRequest($"Unknown query parameter '{unknown}'.");
            var limit = DefaultLimit;
            if (q.ContainsKey("limit"))
            {
                // A limit above MaxLimit is clamped rather than rejected. Zero, negative or
                // non-numeric values give a 400.
                if (!int.TryParse(q["limit"]!, NumberStyles.Integer, CultureInfo.InvariantCulture, out limit) || limit < 1)
                    return BadRequest("limit must be a positive integer.");
                limit = Math.Min(limit, MaxLimit);
            }
            var offset = 0;
            if (q.ContainsKey("offset"))
                if (!int.TryParse(q["offset"]!, NumberStyles.Integer, CultureInfo.InvariantCulture, out offset) || offset < 0)
                    return BadRequest("offset must be a non-negative integer.");

            var qry = new FeatureQuery
            {
                OutputSrid = 4326,
                IgnoreMaxFeatures = true, // OGC is bounded by limit, not by WFS MaxFeatures
                // The scan reads feature by feature and keeps none of them: the OGC API is
                // stateless, so the multi-gigabyte table must never be cached.
                Sequential = true,
            };
            if (q.ContainsKey("bbox"))
            {
                // bbox-crs may only name the default CRS; anything else is a malformed request,
                // never a silent fall-through to the default CRS.
                var bboxCrs = q["bbox-crs"].ToString();
                // An empty or absent bbox-crs means CRS84. bbox-crs is read only when bbox is
                // present.
                if (bboxCrs.Length > 0 && bboxCrs != Crs84)
                    return BadRequest($"Unsupported bbox-crs '{bboxCrs}'.");
                // With six values, the z components are parsed but dropped. Only the 2D box
                // reaches the query.
                if (!TryParseBbox(q["bbox"]!, out var box))
                    return BadRequest("bbox must be 4 (or 6) comma separated numbers.");
                qry.Bbox = box;
            }
            qry.AttributeFilter = OgcShared.DimensionFilter(r.Layer, q["datetime"].ToString(), q["elevation"].ToString());
            var src = factory.Open(r.DataStore);
            // A source that pages natively reads a window; one without (shapefile, oracle)
            // scans from the start and the page is sliced off afterwards.
            var native = src.Capabilities.NativePaging;
            // Non-native sources read offset+limit+1 rows from the start of the scan. Checking
            // here, before the store is opened for reading, means an oversized request costs
            // nothing. The 1L promotes the sum to long so that offset near int.MaxValue cannot
            // wrap negative and pass the check. Example: offset 240000 and limit 10000 give
            // 250001, which is over the budget and is rejected.
            if (!native && offset + limit + 1L > ScanBudget)
                return BadRequest($"offset+limit exceeds {ScanBudget:N0} for this source; narrow the request with bbox.");
            qry.Offset = native ? offset : 0;
            // One extra row beyond the page is requested only to learn whether a next page exists.
            // Native: offset 20, limit 10 reads the window 20..30, which is 11 rows. Non-native:
            // the same request reads rows 0..30, which is 31 rows, and the first 20 are skipped
            // afterwards.
            qry.Limit = (native ? 0 : offset) + limit + 1;
            List<FeatureRecord> records = new();
            var scanned = 0;
            try
            {
                await foreach (var f in src.QueryAsync(r.Layer, qry, ct))
                {
                    // The surplus row of a native window is left to the next page, which starts
                    // at it.
                    if (f.Geometry is not null && (!native || scanned < limit))
                        records.Add(f);
                    scanned++;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A DataStore reports its source failures as itself (a Postgres ConnectionOpen, a
                // Shapefile row read); a Problem turns that leak into a clean 503.
                return Results.Problem($"The data source of '{collectionId}' could not be queried.",
                    statusCode: StatusCodes.Status503ServiceUnavailable, title: "Data source unavailable");
            }
            // Skipping happens after features with no geometry have been dropped. For non-native
            // sources the offset therefore counts only features that have a geometry, while a
            // native source applies the offset before that filter.
            if (!native)
                records = records.Skip(offset).ToList();
            // Reading every row asked for shows that more rows may follow (rows without a
            // geometry count too); the page is trimmed to at most limit features.
            var hasNext = scanned > (native ? 0 : offset) + limit;
            if (records.Count > limit) records.RemoveRange(limit, records.Count - limit);

            var col = OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id);
            var links = new JsonArray(
                LinkNode(Url(ctx, ctx.Request.Path + ctx.Request.QueryString.Value), "self", GeoJsonType, "This page"),
                LinkNode(Url(ctx, basePath + "/collections/" + col), "collection", "application/json", "The collection"));
            if (hasNext)
                links.Add(LinkNode(PageUrl(ctx, offset + limit, limit), "next", GeoJsonType, "Next page"));
            if (offset > 0)
                links.Add(LinkNode(PageUrl(ctx, Math.Max(0, offset - limit), limit), "prev", GeoJsonType, "Previous page"));

            var features = new JsonArray();
            for (var i = 0; i < records.Count; i++)
                features.Add(FeatureNode(records[i], FeatureId(records[i], offset + i)));
            var body = new JsonObject
            {
                ["type"] = "FeatureCollection",
                ["timeStamp"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["numberReturned"] = records.Count,
                ["features"] = features,
                ["links"] = links,
            };
            // numberMatched is omitted when it cannot be cheaply known (hasNext) and should not be
            // a count of just this page otherwise - it is the total count of matching features.
            if (!hasNext && offset == 0) body["numberMatched"] = records.Count;
            return Results.Text(body.ToJsonString(), GeoJsonType);
        });

        group.MapGet("/collections/{collectionId}/items/{featureId}", async (HttpContext ctx,
            ICatalog catalog, IDataStoreFactory factory, string collectionId, string featureId, CancellationToken ct) =>
        {
            if (resolve(ctx, catalog, collectionId) is not { } r || !r.IsServable(ServiceProtocols.OgcApiFeatures))
                return NotFound("Collection not found.");
            var bad = ctx.Request.Query.Keys.FirstOrDefault(k => !ItemParams.Contains(k));
            if (bad is not null) return BadRequest($"Unknown query parameter '{bad}'.");
            // The lookup is a linear scan capped at ScanBudget records. A feature past that point
            // is reported as not found, not as an error.
            var qry = new FeatureQuery { OutputSrid = 4326, IgnoreMaxFeatures = true, Sequential = true, Limit = ScanBudget };
            var src = factory.Open(r.DataStore);
            // The feature id is the source's own id when it has one, otherwise the record's
            // 1-based ordinal in the scan.
            var index = 0;
            await foreach (var f in src.QueryAsync(r.Layer, qry, ct))
            {
                // index advances only for records with a geometry. The ordinal therefore counts
                // position among returned features, as the items route numbers them.
                if (f.Geometry is null) continue;
                var rec = f; var i = index++;
                var id = FeatureId(rec, i);
                // The id is compared ordinally and case-sensitively. A record whose id matches but
                // has no geometry is passed over, just as the items route omits it.
                if (f.Geometry is not null && string.Equals(id, featureId, StringComparison.Ordinal))
                {
                    var col = OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id);
                    var node = FeatureNode(f, id);
                    node["links"] = new JsonArray(
                        LinkNode(Url(ctx, (string)ctx.Request.Path!), "self", GeoJsonType, "This feature"),
                        LinkNode(Url(ctx, basePath + "/collections/" + col), "collection", "application/json", "The collection"));
                    return Results.Text(node.ToJsonString(), GeoJsonType);
                }
            }
            return NotFound($"Feature '{featureId}' not found.");
        });

        // The service's own API definition (OpenAPI 3.0): the OGC API routes and the tile
        // routes the collections' links point at.
        group.MapGet("/api", (HttpContext ctx, ICatalog catalog) =>
            Results.Text(OpenApi(ctx, basePath, catalog).ToJsonString(), OpenApiType));
    }

    /// <summary>core §7.16.1: the "id" member of a feature - the source feature id when the
    /// source yields one, otherwise the feature's position in the collection (1-based).</summary>
    internal static string FeatureId(FeatureRecord rec, int zeroBasedIndex) =>
        string.IsNullOrEmpty(rec.Id) ? (zeroBasedIndex + 1).ToString(CultureInfo.InvariantCulture) : rec.Id!;

    static JsonObject FeatureNode(FeatureRecord rec, string id)
    {
        var props = new JsonObject();
        foreach (var (k, v) in rec.Attributes)
            props[k] = v is null ? null : System.Text.Json.JsonSerializer.SerializeToNode(v, v.GetType());
        return new JsonObject
        {
            ["type"] = "Feature",
            ["id"] = id,
            ["geometry"] = System.Text.Json.JsonSerializer.SerializeToNode(rec.Geometry, OgcShared.GeoJson),
            ["properties"] = props,
        };
    }

    static string PageUrl(HttpContext ctx, int offset, int limit)
    {
        // The current query is rebuilt with limit and offset replaced, so the filters carry over
        // to the next and prev links. Each key is escaped, and a repeated key's values are joined
        // into one comma-separated value.
        var query = string.Join("&",
            ctx.Request.Query.Where(kv => !kv.Key.Equals("offset", StringComparison.OrdinalIgnoreCase)
                && !kv.Key.Equals("limit", StringComparison.OrdinalIgnoreCase))
               .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value.ToString()))
               .Append($"limit={limit}").Append($"offset={offset}"));
        return Url(ctx, ctx.Request.Path + "?" + query);
    }

    /// <summary>
    /// Links are absolute and built from the request's scheme, host and PathBase, so they follow
    /// whatever host the client addressed.
    /// </summary>
    static string Url(HttpContext ctx, string pathAndQuery) =>
        $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{pathAndQuery}";

    static JsonObject LinkNode(string href, string rel, string type, string title) => new()
    {
        ["href"] = href, ["rel"] = rel, ["type"] = type, ["title"] = title,
    };

    static IResult BadRequest(string detail)
    {
        return Results.Problem(detail, statusCode: StatusCodes.Status400BadRequest, title: "Bad request");
    }
    static IResult NotFound(string detail)
    {
        return Results.Problem(detail, statusCode: StatusCodes.Status404NotFound, title: "Not found");
    }

    /// <summary>'minx,miny,maxx,maxy' or 'minx,miny,minz,maxx,maxy,maxz', CRS84 axis order
    /// (lon then lat). minx may exceed maxx (a box across the antimeridian); miny may not.</summary>
    internal static bool TryParseBbox(string? bbox, out BoundingBox box)
    {
        box = default;
        if (string.IsNullOrWhiteSpace(bbox)) return false;
        var parts = bbox.Split(',');
        // Splitting on ',' keeps empty pieces, so "1,,2,3" yields an empty part that fails the
        // parse below.
        if (parts.Length is not (4 or 6)) return false;
        var v = new double[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                return false;
        var (minX, minY, maxX, maxY) = parts.Length == 4 ? (v[0], v[1], v[2], v[3]) : (v[0], v[1], v[3], v[4]);
        // Only the y order is enforced. minX > maxX passes through so that a box crossing the
        // antimeridian stays expressible.
        if (minY > maxY) return false;
        box = new BoundingBox(minX, minY, maxX, maxY, 4326);
        return true;
    }

    /// <summary>The service's own API definition (OpenAPI 3.0): the OGC API paths for
    /// features, tile matrix sets and vector tiles.</summary>
    static JsonObject OpenApi(HttpContext ctx, string basePath, ICatalog catalog)
    {
        // None of these operations have a JSON request body - GET only, no requestBody.
        JsonObject Ref(string name) => new() { ["$ref"] = "#/components/parameters/" + name };
        var collectionIds = new JsonArray();
        // The collectionId enum is built per request from the catalog, so the definition lists
        // exactly the layers currently served over OGC.
        foreach (var r in catalog.LayersWithProtocol(ServiceProtocols.OgcApiFeatures)) collectionIds.Add(OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id));
        return new JsonObject
        {
            ["openapi"] = "3.0.3",
            ["info"] = new JsonObject
            {
                ["title"] = "MapSystem OGC API",
                ["version"] = typeof(OgcApiFeatures).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
                ["description"] = "OGC API - Features - Part 1: Core, Tiles and Styles.",
            },
            ["servers"] = new JsonArray(new JsonObject { ["url"] = Url(ctx, basePath) }),
            ["paths"] = new JsonObject
            {
                ["/"] = new JsonObject { ["get"] = Operation("getLandingPage", "Landing page", null, "application/json") },
                ["/conformance"] = new JsonObject { ["get"] = Operation("getConformanceDeclaration", "Conformance classes", null, "application/json") },
                ["/api"] = new JsonObject { ["get"] = Operation("getApiDefinition", "This API definition", null, OpenApiType) },
                ["/collections"] = new JsonObject { ["get"] = Operation("getCollections", "Feature collections", null, "application/json") },
                ["/collections/{collectionId}"] = new JsonObject
                {
                    ["get"] = Operation("describeCollection", "Collection metadata", [Ref("collectionId")], "application/json"),
                },
                ["/collections/{collectionId}/items"] = new JsonObject
                {
                    ["get"] = Operation("getFeatures", "Features of a collection",
                        [Ref("collectionId"), Ref("limit"), Ref("offset"), Ref("bbox"), Ref("bbox-crs"), Ref("datetime")], GeoJsonType),
                },
                ["/collections/{collectionId}/items/{featureId}"] = new JsonObject
                {
                    ["get"] = Operation("getFeature", "A single feature", [Ref("collectionId"), Ref("featureId")], GeoJsonType),
                },
                ["/tileMatrixSets"] = new JsonObject { ["get"] = Operation("getTileMatrixSetsList", "Tile matrix sets", null, "application/json") },
                ["/tileMatrixSets/{tileMatrixSetId}"] = new JsonObject
                {
                    ["get"] = Operation("getTileMatrixSet", "Tile matrix set definition", [Ref("tileMatrixSetId")], "application/json"),
                },
                ["/tiles"] = new JsonObject { ["get"] = Operation("getDatasetTileSetsList", "Vector tilesets", null, "application/json") },
                ["/collections/{collectionId}/tiles"] = new JsonObject
                {
                    ["get"] = Operation("getCollectionTileSetsList", "Tilesets of a collection", [Ref("collectionId")], "application/json"),
                },
                ["/collections/{collectionId}/tiles/{tileMatrixSetId}"] = new JsonObject
                {
                    ["get"] = Operation("getCollectionTileSet", "Tileset metadata", [Ref("collectionId"), Ref("tileMatrixSetId")], "application/json"),
                },
                ["/collections/{collectionId}/tiles/{tileMatrixSetId}/{tileMatrix}/{tileCol}/{tileRow}"] = new JsonObject
                {
                    ["get"] = Operation("getCollectionTile", "A vector tile (Mapbox Vector Tile)",
                        [Ref("collectionId"), Ref("tileMatrixSetId"), Ref("tileMatrix"), Ref("tileCol"), Ref("tileRow")],
                        "application/vnd.mapbox-vector-tile"),
                },
            },
            ["components"] = new JsonObject
            {
                ["parameters"] = new JsonObject
                {
                    ["collectionId"] = new JsonObject { ["name"] = "collectionId", ["in"] = "path", ["required"] = true,
                        ["schema"] = new JsonObject { ["type"] = "string", ["enum"] = collectionIds } },
                    ["tileMatrixSetId"] = new JsonObject { ["name"] = "tileMatrixSetId", ["in"] = "path", ["required"] = true,
                        ["schema"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("WebMercatorQuad") } },
                    ["tileMatrix"] = new JsonObject { ["name"] = "tileMatrix", ["in"] = "path", ["required"] = true,
                        ["schema"] = new JsonObject { ["type"] = "string" } },
                    ["tileRow"] = new JsonObject { ["name"] = "tileRow", ["in"] = "path", ["required"] = true,
                        ["schema"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 } },
                    ["tileCol"] = new JsonObject { ["name"] = "tileCol", ["in"] = "path", ["required"] = true,
                        ["schema"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0 } },
                    ["featureId"] = new JsonObject { ["name"] = "featureId", ["in"] = "path", ["required"] = true,
                        ["schema"] = new JsonObject { ["type"] = "string" } },
                    ["limit"] = new JsonObject { ["name"] = "limit", ["in"] = "query", ["required"] = false, ["style"] = "form", ["explode"] = false,
                        ["schema"] = new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = MaxLimit, ["default"] = DefaultLimit } },
                    ["offset"] = new JsonObject { ["name"] = "offset", ["in"] = "query", ["required"] = false, ["style"] = "form", ["explode"] = false,
                        ["schema"] = new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["default"] = 0 } },
                    ["bbox"] = new JsonObject { ["name"] = "bbox", ["in"] = "query", ["required"] = false, ["style"] = "form", ["explode"] = false,
                        ["schema"] = new JsonObject { ["type"] = "array", ["minItems"] = 4, ["maxItems"] = 6,
                        ["items"] = new JsonObject { ["type"] = "number" } } },
                    ["bbox-crs"] = new JsonObject { ["name"] = "bbox-crs", ["in"] = "query", ["required"] = false, ["style"] = "form", ["explode"] = false,
                        ["schema"] = new JsonObject { ["type"] = "string", ["format"] = "uri", ["enum"] = new JsonArray(Crs84) } },
                    ["datetime"] = new JsonObject { ["name"] = "datetime", ["in"] = "query", ["required"] = false, ["style"] = "form", ["explode"] = false,
                        ["schema"] = new JsonObject { ["type"] = "string" } },
                },
            },
        };
    }

    internal static JsonObject Response(string description, string type) =>
        new() { ["description"] = description, ["content"] = new JsonObject { [type] = new JsonObject { ["schema"] = new JsonObject { ["type"] = "object" } } } };

    internal static JsonObject Operation(string id, string summary, JsonArray? parameters, string okType) => new()
    {
        ["operationId"] = id,
        ["summary"] = summary,
        ["parameters"] = parameters ?? new JsonArray(),
        ["responses"] = new JsonObject { ["200"] = Response("OK", okType), ["400"] = Response("Invalid parameter", "application/problem+json"), ["404"] = Response("Not found", "application/problem+json") },
    };
}
