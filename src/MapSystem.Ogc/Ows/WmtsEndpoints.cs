/*
 * Serves WMTS map tiles, feature queries and the capabilities document over HTTP, in both
 * key-value query form and resource-path form, globally or limited to one workspace. Every tile
 * request, from either form, ends in ProduceTileAsync, which checks the workspace, tile matrix
 * set, coordinates and format. It then picks one of four sources: a layer-group render, a
 * JPEG/WebP render backed by the raster tile store, a PNG cut from a shared meta-tile render, or a
 * vector tile from the tile service. Failures come back as OWS ExceptionReport XML built by
 * WmtsException.
 */
using System.Globalization;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Rendering;
using MapSystem.Tiles;
using MapSystem.Tiles.GridSets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// OGC WMTS 1.0 endpoints. Tiles are served KVP and in the RESTful resource-path form;
/// GetCapabilities advertises both.
/// </summary>
public static class WmtsEndpoints
{
    /// <summary>
    /// Pixel size used for every rendered tile and as the I/J range in GetFeatureInfo; it is
    /// separate from each grid set's own TileSize, which only the TileMatrixSet XML reports.
    /// </summary>
    private const int TileSize = 256;

    /// <summary>
    /// Registers four GET routes: key-value dispatch at the path, the same under a workspace
    /// prefix, and the resource-path tile form with and without that prefix. Scoped routes answer a
    /// plain 404 before any parsing when the workspace is unknown. In the path form the row segment
    /// comes before the column, but ProduceTileAsync takes column as x and row as y. For example,
    /// .../3/5/2.png asks for z=3, x=2, y=5.
    /// </summary>
    public static IEndpointRouteBuilder MapWmts(this IEndpointRouteBuilder app, string path = "/wmts")
    {
        // A null scope lets LAYER name any workspace; a non-null scope is passed on to layer
        // resolution and the capabilities filter.
        app.MapGet(path, (HttpContext ctx, ICatalog catalog, ITileService tiles, IMapRenderer renderer,
                MetaTileRenderer meta, IRasterTileStore store, CancellationToken ct) =>
            HandleAsync(ctx, catalog, tiles, renderer, meta, store, scope: null, ct));

        app.MapGet("/{workspaceId}" + path, (HttpContext ctx, ICatalog catalog, ITileService tiles,
                IMapRenderer renderer, MetaTileRenderer meta, IRasterTileStore store, string workspaceId,
                CancellationToken ct) =>
            catalog.GetWorkspace(workspaceId) is null
                ? Task.FromResult(Results.NotFound())
                : HandleAsync(ctx, catalog, tiles, renderer, meta, store, workspaceId, ct));

        // RESTful WMTS: the resource-path form used by mapping clients and static-tile
        // deployments. Tile order is layer/style/tile-matrix-set/tile-matrix/row(y)/column(x).extension.
        app.MapGet(path + "/rest/{layer}/{style}/{tms}/{z:int}/{row:int}/{col:int}.{ext}",
            (HttpContext ctx, ICatalog catalog, ITileService tiles, IMapRenderer renderer,
                MetaTileRenderer meta, IRasterTileStore store, string layer, string style, string tms,
                int z, int row, int col, string ext, CancellationToken ct) =>
                ProduceTileAsync(ctx, catalog, tiles, renderer, meta, store, layer, tms, z, col, row,
                                 MimeForExtension(ext), style, scope: null, ct));

        // MimeForExtension turns the URL extension into the format string, so the path form and
        // the FORMAT parameter take the same format checks downstream.
        app.MapGet("/{workspaceId}" + path + "/rest/{layer}/{style}/{tms}/{z:int}/{row:int}/{col:int}.{ext}",
            (HttpContext ctx, ICatalog catalog, ITileService tiles, IMapRenderer renderer,
                MetaTileRenderer meta, IRasterTileStore store, string workspaceId, string layer, string style,
                string tms, int z, int row, int col, string ext, CancellationToken ct) =>
                catalog.GetWorkspace(workspaceId) is null
                    ? Task.FromResult(Results.NotFound())
                    : ProduceTileAsync(ctx, catalog, tiles, renderer, meta, store, layer, tms, z, col, row,
                                       MimeForExtension(ext), style, workspaceId, ct));
        // Returns the builder so the call can be chained with other endpoint mappings.
        return app;
    }

    /// <summary>
    /// Maps a RESTful-encoding file extension (case-insensitive) to its tile-format MIME;
    /// unknown extensions pass through unchanged.
    /// </summary>
    private static string MimeForExtension(string ext) => ext.ToLowerInvariant() switch
    {
        "png" => "image/png",
        "jpg" or "jpeg" => "image/jpeg",
        "webp" => "image/webp",
        "pbf" or "mvt" => "application/vnd.mapbox-vector-tile",
        _ => ext
    };

    // --------------------------------------------------------- KVP dispatch

    private static async Task<IResult> HandleAsync(HttpContext ctx, ICatalog catalog, ITileService tiles,
        IMapRenderer renderer, MetaTileRenderer meta, IRasterTileStore store, string? scope,
        CancellationToken ct)
    {
        var q = ctx.Request.Query;
        // Lower-casing makes operation names case-insensitive, so "GetTile" and "gettile" go to
        // the same branch. An absent REQUEST becomes "" and reaches the MissingParameterValue arm
        // below.
        string request = (q["REQUEST"].ToString() ?? "").ToLowerInvariant();
        string service = q["SERVICE"].ToString();
        // SERVICE is validated before REQUEST, so a query lacking both reports SERVICE as missing.
        if (string.IsNullOrWhiteSpace(service))
            return WmtsException("MissingParameterValue", "SERVICE parameter is required.", "SERVICE");
        if (!string.Equals(service, "WMTS", StringComparison.OrdinalIgnoreCase))
            return WmtsException("InvalidParameterValue", $"SERVICE must be 'WMTS', not '{service}'.", "SERVICE");

        // GetCapabilities returns XML straight away; the tile and feature-info arms await their
        // handlers inside the switch expression.
        return request switch
        {
            "getcapabilities" => Results.Content(BuildCapabilities(ctx, catalog, scope), "application/xml"),
            "gettile" => await GetTileAsync(ctx, catalog, tiles, renderer, meta, store, q, scope, ct),
            "getfeatureinfo" => await GetFeatureInfoAsync(ctx, catalog, q, scope, ct),
            "" => WmtsException("MissingParameterValue", "REQUEST parameter is required.", "REQUEST"),
            _ => WmtsException("InvalidParameterValue",
                $"REQUEST value '{request}' is not a WMTS operation. Use GetCapabilities or GetTile.", "REQUEST")
        };
    }

    /// <summary>OWS 1.1 ExceptionReport with an optional locator.</summary>
    private static IResult WmtsException(string code, string text, string? locator = null, int status = 400)
    {
        // The locator attribute is left out entirely when no parameter name is given.
        string locatorAttr = locator == null ? "" : $" locator=\"{locator}\"";
        // The exception text can carry user-supplied values such as SERVICE or FORMAT, so XML
        // special characters are escaped before they go into the element body.
        string escaped = System.Security.SecurityElement.Escape(text);
        return Results.Content(
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><ows:ExceptionReport xmlns:ows=\"http://www.opengis.net/ows/1.1\" version=\"1.0.0\" xml:lang=\"en\"><ows:Exception exceptionCode=\"{code}\"{locatorAttr}><ows:ExceptionText>{escaped}</ows:ExceptionText></ows:Exception></ows:ExceptionReport>",
            "text/xml", null, status);
    }

    /// <summary>
    /// WMTS 1.0.0 GetFeatureInfo (KVP). Tile-matrix coordinates are converted to a lon/lat
    /// probe box around the pixel (I, J) and the renderer's hit-test is reused; pixels
    /// outside the tile are rejected.
    /// </summary>
    private static async Task<IResult> GetFeatureInfoAsync(HttpContext ctx, ICatalog catalog,
        IQueryCollection q, string? scope, CancellationToken ct)
    {
        // Parameters are checked in this order, and the first blank one is the one reported as the
        // locator.
        foreach (var name in new[] { "LAYER", "TILEMATRIXSET", "TILEMATRIX", "TILEROW", "TILECOL", "I", "J", "INFOFORMAT" })
            if (string.IsNullOrWhiteSpace(q[name].ToString()))
                return WmtsException("MissingParameterValue", $"{name} parameter is required.", name);

        // A null result, meaning LAYER could not be resolved to a workspace and layer for this
        // scope, produces an InvalidParameterValue report.
        var parsed = OgcShared.ResolveScopedLayer(q["LAYER"].ToString(), scope);
        if (parsed is null) return WmtsException("InvalidParameterValue", "LAYER must be 'workspace:layer'.", "LAYER");

        var ws = catalog.GetWorkspace(parsed.Value.WorkspaceId);
        // A missing workspace, or one with WMTS switched off, gives a bare 404 here, whereas
        // ProduceTileAsync answers the same case with an ExceptionReport.
        if (ws?.IsServiceEnabled(ServiceProtocols.Wmts) != true) return Results.NotFound();

        var gs = GridSetRegistry.Find(q["TILEMATRIXSET"].ToString());
        if (gs is null)
            return WmtsException("InvalidParameterValue", $"Unknown TILEMATRIXSET '{q["TILEMATRIXSET"]}'.", "TILEMATRIXSET");

        var mText = q["TILEMATRIX"].ToString();
        // Only the text after the last colon is taken as the level, so "EPSG:3857:5" and "5" both
        // give z = 5.
        string gsLevel = mText.Contains(':') ? mText[(mText.LastIndexOf(':') + 1)..] : mText;
        var inv = CultureInfo.InvariantCulture;
        if (!int.TryParse(gsLevel, NumberStyles.Integer, inv, out int z))
            return WmtsException("InvalidParameterValue", "TILEMATRIX must be an integer.", "TILEMATRIX");
        if (!int.TryParse(q["TILEROW"], NumberStyles.Integer, inv, out int row))
            return WmtsException("InvalidParameterValue", "TILEROW must be an integer.", "TILEROW");
        if (!int.TryParse(q["TILECOL"], NumberStyles.Integer, inv, out int col))
            return WmtsException("InvalidParameterValue", "TILECOL must be an integer.", "TILECOL");
        // IsValid takes column before row, which matches the x, y order used in ProduceTileAsync.
        if (!gs.IsValid(z, col, row))
            return WmtsException("TileOutOfRange", $"Tile {z}/{row}/{col} is outside '{gs.Id}'.", "TILEMATRIX");

        if (!int.TryParse(q["I"], NumberStyles.Integer, inv, out int i) || i < 0 || i >= TileSize)
            return WmtsException("PointIJOutOfRange", $"I must be between 0 and {TileSize - 1}.", "I");
        if (!int.TryParse(q["J"], NumberStyles.Integer, inv, out int j) || j < 0 || j >= TileSize)
            return WmtsException("PointIJOutOfRange", $"J must be between 0 and {TileSize - 1}.", "J");

        string infoFmt = q["INFOFORMAT"].ToString();
        // Matching is by substring, so "application/json" and "text/xml" pass and "text/html" is
        // rejected. The full string is then passed on to QueryPointAsync unchanged.
        if (!infoFmt.Contains("json", StringComparison.OrdinalIgnoreCase)
            && !infoFmt.Contains("xml", StringComparison.OrdinalIgnoreCase)
            && !infoFmt.Contains("text/plain", StringComparison.OrdinalIgnoreCase))
            return WmtsException("InvalidParameterValue",
                $"INFOFORMAT '{infoFmt}' is not supported. Use application/json, text/xml or text/plain.",
                "INFOFORMAT");

        // Tile box -> EPSG:4326 bbox -> probe box around the pixel point.
        var box = gs.TileBounds(z, col, row);
        // Tile bounds in any other CRS are converted to lon/lat because the probe box is built in
        // EPSG:4326.
        var c4326 = gs.Srid == 4326 ? box : RenderMath.To4326(box);
        // The pixel is mapped linearly across the tile, with J measured down from the top edge.
        // For example, with a 10° wide tile and I = 128, x = MinX + 128/256 × 10 = MinX + 5.
        double x = c4326.MinX + i / (double)TileSize * c4326.Width;
        double y = c4326.MaxY - j / (double)TileSize * c4326.Height;
        const int probe = 4;
        // Each half-extent is four pixels' worth of the tile size, giving an 8×8 pixel search box.
        // For a 10° wide tile, halfW = 10/256 × 4 = 0.15625°.
        double halfW = c4326.Width / TileSize * probe, halfH = c4326.Height / TileSize * probe;
        var pointBbox = new BoundingBox(x - halfW, y - halfH, x + halfW, y + halfH, 4326);
        // FEATURE_COUNT is optional: when absent or not an integer the limit is 10, and otherwise
        // it is clamped to 1..10000, so 0 becomes 1 and 50000 becomes 10000.
        bool hasCount = int.TryParse(q["FEATURE_COUNT"], out int feature_count);
        // The hit-test is delegated to the WMS point query, so WMTS and WMS GetFeatureInfo share
        // filtering and output formatting.
        return await WmsEndpoints.QueryPointAsync(catalog, ctx.RequestServices, parsed.Value.WorkspaceId,
            parsed.Value.LayerId, pointBbox, hasCount ? Math.Clamp(feature_count, 1, 10000) : 10, infoFmt, ct);
    }

    /// <summary>KVP WMTS GetTile. TILEMATRIX may be plain ("0") or qualified ("matrixSet:0").</summary>
    private static async Task<IResult> GetTileAsync(HttpContext ctx, ICatalog catalog, ITileService tiles,
        IMapRenderer renderer, MetaTileRenderer meta, IRasterTileStore store, IQueryCollection q, string? scope, CancellationToken ct)
    {
        // TILEMATRIX is left out of this list because it is checked below, after any matrix-set
        // prefix has been removed.
        foreach (var name in new[] { "VERSION", "LAYER", "STYLE", "FORMAT", "TILEMATRIXSET" })
            if (string.IsNullOrWhiteSpace(q[name].ToString()))
                return WmtsException("MissingParameterValue", $"{name} parameter is required.", name);

        string mText = q["TILEMATRIX"].ToString();
        // "WebMercatorQuad:7" becomes "7". A value with a trailing colon becomes "", which the
        // loop below reports as missing.
        string matrix = mText.Contains(':') ? mText[(mText.LastIndexOf(':') + 1)..] : mText; // strip any "set:" prefix
        // Each of the three coordinates is checked for presence and then for integer syntax, and
        // the first failure is reported with its own locator.
        foreach (var (name, value) in new[] { ("TILEMATRIX", matrix), ("TILEROW", q["TILEROW"].ToString()),
                                              ("TILECOL", q["TILECOL"].ToString()) })
        {
            if (string.IsNullOrWhiteSpace(value)) return WmtsException("MissingParameterValue", $"{name} parameter is required.", name);
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                return WmtsException("InvalidParameterValue", $"{name} must be an integer.", name);
        }

        // These Parse calls cannot throw, because the loop above has already proved every value
        // parses with the same culture.
        int z = int.Parse(matrix, CultureInfo.InvariantCulture);
        int row = int.Parse(q["TILEROW"].ToString(), CultureInfo.InvariantCulture);
        int col = int.Parse(q["TILECOL"].ToString(), CultureInfo.InvariantCulture);
        // Column goes in as x and row as y, matching the path-form route.
        return await ProduceTileAsync(ctx, catalog, tiles, renderer, meta, store, q["LAYER"].ToString(), q["TILEMATRIXSET"].ToString(),
                                      z, col, row, q["FORMAT"].ToString(), q["STYLE"].ToString(), scope, ct);
    }

    /// <summary>
    /// Serves one tile for either encoding. Layer groups render as raster images; the vector
    /// (MVT) route is WebMercatorQuad-only.
    /// </summary>
    private static async Task<IResult> ProduceTileAsync(HttpContext ctx, ICatalog catalog, ITileService tiles,
        IMapRenderer renderer, MetaTileRenderer meta, IRasterTileStore store, string layerParam, string tmsParam, int z, int x,
        int y, string format, string styleParam, string? scope, CancellationToken ct)
    {
        // Key-value requests have already rejected a blank LAYER; this guard covers a blank value
        // arriving from any other caller.
        if (string.IsNullOrWhiteSpace(layerParam))
            return WmtsException("MissingParameterValue", "LAYER is required.", "LAYER");
        var parsed = OgcShared.ResolveScopedLayer(layerParam, scope);
        if (parsed is null) return WmtsException("InvalidParameterValue", "LAYER must be 'workspace:layer'.", "LAYER");
        var ws = catalog.GetWorkspace(parsed.Value.WorkspaceId);
        // Unlike GetFeatureInfo, a workspace without WMTS is reported as an unpublished LAYER
        // rather than a 404.
        if (ws?.IsServiceEnabled(ServiceProtocols.Wmts) != true)
            return WmtsException("InvalidParameterValue", $"Layer '{layerParam}' is not published via WMTS.", "LAYER");

        var gridSet = GridSetRegistry.Find(tmsParam);
        if (gridSet is null)
            return WmtsException("InvalidParameterValue", $"TILEMATRIXSET '{tmsParam}' is not supported.", "TILEMATRIXSET");
        // Validation happens against the requested set before layer lookup, so an out-of-range
        // tile is rejected even for a layer group.
        if (!gridSet.IsValid(z, x, y))
            return WmtsException("TileOutOfRange", $"Tile {z}/{x}/{y} is outside tile matrix set '{gridSet.Id}'.", "TILEROW");

        // Format detection is by substring, so both MIME types and bare extensions such as "pbf"
        // or "mvt" are recognised.
        bool wantMvt = format.Contains("mapbox-vector-tile", StringComparison.OrdinalIgnoreCase)
                    || format.Contains("mvt", StringComparison.OrdinalIgnoreCase)
                    || format.Contains("pbf", StringComparison.OrdinalIgnoreCase);
        bool wantJpeg = format.Contains("jpeg", StringComparison.OrdinalIgnoreCase)
                     || format.Contains("jpg", StringComparison.OrdinalIgnoreCase);
        bool wantWebp = format.Contains("webp", StringComparison.OrdinalIgnoreCase);
        // An empty format means PNG. When a format matches both raster and vector words, the
        // raster branch wins because it is tested first below.
        bool wantRaster = (format.Length == 0 || format.Contains("png", StringComparison.OrdinalIgnoreCase))
                       | wantJpeg | wantWebp;
        // Anything that matches no known format word, such as "image/gif", is rejected here before
        // any layer lookup.
        if (!wantRaster && !wantMvt)
            return WmtsException("InvalidParameterValue",
                $"FORMAT '{format}' is not supported. Use image/png, image/jpeg, image/webp or application/vnd.mapbox-vector-tile.", "FORMAT");

        // The identifier is tried as a layer group first, so a group and a layer sharing an
        // identifier always resolve to the group.
        var group = ws.FindLayerGroup(parsed.Value.LayerId);
        if (group is { Status: LayerStatus.Published })
        {
            var box = gridSet.TileBounds(z, x, y);
            // Groups always render as images: a vector or empty format request falls back to PNG,
            // while any other raster format is passed through as given.
            string fmt = wantRaster && format.Length > 0 ? format : "image/png";
            // Group tiles are rendered directly at the requested tile's bounds, with no tile-store
            // or meta-tile caching and no STYLE check.
            var groupTile = await renderer.RenderGroupAsync(parsed.Value.WorkspaceId, group.Id, box,
                TileSize, TileSize, fmt, true, null, ct);
            // Every image response in this method gets the same five-minute public cache header.
            ctx.Response.Headers.CacheControl = "public, max-age=300";
            return Results.Bytes(groupTile.Content, groupTile.ContentType);
        }
        // ResolveServable returns null when the layer does not exist or is not servable through
        // WMTS in this workspace.
        var resolved = catalog.ResolveServable(parsed.Value.WorkspaceId, parsed.Value.LayerId, ServiceProtocols.Wmts);
        if (resolved is null) return WmtsException("InvalidParameterValue", $"Layer '{layerParam}' was not found.", "LAYER");

        var zoomGrids = GridSetRegistry.ForLayer(resolved.Layer.GridSetIds);
        // The layer must list the requested tile matrix set among its grid sets; the error names
        // the sets it does list.
        if (zoomGrids.All(g => g.Id != gridSet.Id))
            return WmtsException("InvalidParameterValue",
                $"Layer '{layerParam}' is not published in tile matrix set '{gridSet.Id}'. Available: {string.Join(", ", zoomGrids.Select(g => g.Id))}.",
                "TILEMATRIXSET");

        string? styleWanted = string.IsNullOrEmpty(styleParam) ? null : styleParam;
        // An empty STYLE or "default" (any case) is always accepted. Any other value must match,
        // case-insensitively, one of the identifiers StylesFor yields for the layer.
        if (styleWanted is not null && !styleWanted.Equals("default", StringComparison.OrdinalIgnoreCase) &&
            !StylesFor(resolved).Any(s => string.Equals(s.id, styleWanted, StringComparison.OrdinalIgnoreCase)))
            return WmtsException("InvalidParameterValue", $"STYLE '{styleWanted}' is not defined for layer '{layerParam}'.", "STYLE");

        // PNG → MetaTileRenderer (pixel-exact sub-tiles of shared meta-renders).
        // pbf → TileService (MVT cache).
        if (wantRaster)
        {
            // "default" and an empty STYLE both resolve to the layer's DefaultStyleId, which may
            // itself be null.
            string? style = styleWanted is not null && !styleWanted.Equals("default", StringComparison.OrdinalIgnoreCase)
                ? styleWanted
                : resolved.Layer.DefaultStyleId;
            // The stamp is part of every cache key below, in both the tile store and the meta-tile
            // renderer, alongside workspace, layer, grid set, coordinates, format and style.
            long stamp = OgcShared.CacheStamp(ws, resolved.Layer, style);

            // JPEG and WebP are cached in their own encoding and served whole, no re-encode.
            // PNG keeps the exact shared-meta-render cut below.
            if (wantJpeg || wantWebp)
            {
                // When both words appear JPEG takes priority, matching the wantJpeg test used for
                // the cache-format check below.
                string fmt = wantJpeg ? "image/jpeg" : "image/webp";
                byte[]? cached = store.Get(parsed.Value.WorkspaceId, parsed.Value.LayerId, gridSet.Id, z,
                                           x, y, fmt, style, stamp);
                // A zero-length cached entry is treated as a miss and the tile is rendered again.
                if (cached is { Length: > 0 })
                {
                    ctx.Response.Headers.CacheControl = "public, max-age=300";
                    return Results.Bytes(cached, fmt);
                }
                var tileBounds = gridSet.TileBounds(z, x, y);
                var rendered = await renderer.RenderAsync(new RenderRequest(parsed.Value.WorkspaceId, parsed.Value.LayerId, tileBounds,
                    TileSize, TileSize, style, fmt, wantWebp, null, null, null), ct);
                // The render is written back only when the layer lists this format among its
                // cached formats; otherwise every request renders afresh.
                if (resolved.Layer.CachesFormat(wantJpeg ? "jpg" : "webp"))
                    store.Set(parsed.Value.WorkspaceId, parsed.Value.LayerId, gridSet.Id, z, x, y, fmt, style, stamp, rendered.Content);
                ctx.Response.Headers.CacheControl = "public, max-age=300";
                return Results.Bytes(rendered.Content, rendered.ContentType);
            }

            // The meta renderer decides which block of tiles contains (x, y) and how many tiles
            // each side of a block has at level z. blockCol and blockRow are that block's top-left
            // tile.
            int blockCol = meta.BlockOrigin(x, z), blockRow = meta.BlockOrigin(y, z);
            int per = meta.PerAxisForZoom(z);
            var originBox = gridSet.TileBounds(z, blockCol, blockRow);
            // The block is not clamped at the matrix edge: the renderer cuts it into per × per
            // tiles, so at a level narrower than per it reaches past the edge, as /maps does.
            var farBox = gridSet.TileBounds(z, blockCol + per - 1, blockRow + per - 1);
            // The block's west and north edges come from the origin tile, and its east and south
            // edges come from the tile per − 1 steps further along each axis.
            var blockBox = new BoundingBox(originBox.MinX, farBox.MinY, farBox.MaxX, originBox.MaxY, gridSet.Srid);
            // The renderer is given both the block box and the target tile, and it returns only
            // that tile's cut. The last argument tells it whether PNG results may be cached for
            // this layer.
            var subTile = await meta.GetTileAsync(parsed.Value.WorkspaceId, parsed.Value.LayerId, z, x, y, blockBox,
                style, stamp, ct, gridSet.Id,
                resolved.Layer.CachesFormat("png"));
            ctx.Response.Headers.CacheControl = "public, max-age=300";
            return Results.Bytes(subTile.Content, subTile.ContentType);
        }

        // Only vector requests reach this point, since every raster request has already returned
        // above.
        if (gridSet.Id != GridSetRegistry.WebMercatorQuad.Id)
            return WmtsException("InvalidParameterValue", $"Vector tiles are only available in WebMercatorQuad; '{gridSet.Id}' supports image formats.",
                                 "FORMAT");
        var result = await tiles.GetTileAsync(new TileRequest(parsed.Value.WorkspaceId, parsed.Value.LayerId, z, x, y), ct);
        // An empty vector tile is answered with 204 No Content and no body.
        if (result.IsEmpty) return Results.StatusCode(204);

        // Headers and body encoding come from the shared tile helpers, so the vector tile response
        // matches the other OGC endpoints.
        OgcShared.SetTileResponseHeaders(ctx, result);
        return OgcShared.TileContent(ctx, result);
    }

    // ------------------------------------------------------- GetCapabilities

    private static string BuildCapabilities(HttpContext ctx, ICatalog catalog, string? scope)
    {
        // baseUrl keeps the request path and is used for the operation endpoints and
        // ServiceMetadataURL; host stops at PathBase.
        string baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{ctx.Request.Path}";
        string host = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}";
        var sb = new System.Text.StringBuilder();
        const string NsOws = " xmlns:ows=\"http://www.opengis.net/ows/1.1\"";
        const string NsXlink = " xmlns:xlink=\"http://www.w3.org/1999/xlink\"";
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // The document is assembled as text, so every user-authored value written into it is
        // escaped individually below.
        sb.AppendLine("<Capabilities xmlns=\"http://www.opengis.net/wmts/1.0\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.opengis.net/wmts/1.0 http://schemas.opengis.net/wmts/1.0/wmtsGetCapabilities_response.xsd\" version=\"1.0.0\">");
        sb.AppendLine($"  <ows:ServiceIdentification{NsOws}>");
        sb.AppendLine($"    <ows:Title>MapSystem Tile Service</ows:Title>");
        sb.AppendLine($"    <ows:ServiceType>OGC WMTS</ows:ServiceType>");
        sb.AppendLine($"    <ows:ServiceTypeVersion>1.0.0</ows:ServiceTypeVersion>");
        sb.AppendLine($"  </ows:ServiceIdentification>");

        // OWS ProviderSite is mandatory metadata; ows and xlink are declared on each section.
        sb.AppendLine($"  <ows:ServiceProvider{NsOws}{NsXlink}>");
        sb.AppendLine($"    <ows:ProviderName>MapSystem</ows:ProviderName>");
        sb.AppendLine($"    <ows:ProviderSite xlink:href=\"{host}\" />");
        sb.AppendLine($"    <ows:ServiceContact>");
        sb.AppendLine($"      <ows:IndividualName>MapSystem Administrator</ows:IndividualName>");
        sb.AppendLine($"    </ows:ServiceContact>");
        sb.AppendLine($"  </ows:ServiceProvider>");
        sb.AppendLine($"  <ows:OperationsMetadata{NsOws}{NsXlink}>");
        // All three operations advertise only the key-value GET endpoint; the path form is
        // advertised per layer through ResourceURL templates.
        foreach (var op in new[] { "GetCapabilities", "GetTile", "GetFeatureInfo" })
        {
            sb.AppendLine($"    <ows:Operation name=\"{op}\">");
            sb.AppendLine($"      <ows:DCP><ows:HTTP>");
            sb.AppendLine($"        <ows:Get xlink:href=\"{baseUrl}?\">");
            sb.AppendLine($"          <ows:Constraint name=\"GetEncoding\"><ows:AllowedValues><ows:Value>KVP</ows:Value></ows:AllowedValues></ows:Constraint>");
            sb.AppendLine($"        </ows:Get>");
            sb.AppendLine($"      </ows:HTTP></ows:DCP>");
            sb.AppendLine($"    </ows:Operation>");
        }
        sb.AppendLine($"  </ows:OperationsMetadata>");

        sb.AppendLine($"  <Contents>");
        // Collects the distinct grid set identifiers referenced by layers and groups, so each
        // TileMatrixSet definition is written once after all Layer elements.
        var gridsUsed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var resolved in catalog.LayersWithProtocol(ServiceProtocols.Wmts))
        {
            // A workspace-scoped capabilities request lists only that workspace's layers.
            if (scope != null && resolved.Workspace.Id != scope) continue;
            // ows:Identifier must be unique across the service, so the advertised name is
            // namespaced with the workspace.
            string id = OgcShared.CollectionId(resolved.Workspace.Id, resolved.Layer.Id);
            sb.AppendLine($"    <Layer>");
            // Titles are resolved with the workspace's default language, then escaped because they
            // are authored text.
            sb.AppendLine($"      <ows:Title{NsOws}>{System.Security.SecurityElement.Escape(resolved.Layer.Title.Resolve(resolved.Workspace.DefaultLanguage, "tr"))}</ows:Title>");
            string? abstr = resolved.Layer.Abstract.Resolve(resolved.Workspace.DefaultLanguage, "tr");
            if (!string.IsNullOrEmpty(abstr))
                sb.AppendLine($"      <ows:Abstract{NsOws}>{System.Security.SecurityElement.Escape(abstr)}</ows:Abstract>");
            // A WGS84BoundingBox is written only when the layer's extent is already in EPSG:4326;
            // extents in other systems are not converted.
            if (resolved.Layer.Extent is { Srid: 4326 } extent)
            {
                sb.AppendLine($"      <ows:WGS84BoundingBox{NsOws}>");
                sb.AppendLine($"        <ows:LowerCorner>{Inv(extent.MinX)} {Inv(extent.MinY)}</ows:LowerCorner>");
                sb.AppendLine($"        <ows:UpperCorner>{Inv(extent.MaxX)} {Inv(extent.MaxY)}</ows:UpperCorner>");
                sb.AppendLine($"      </ows:WGS84BoundingBox>");
            }
            sb.AppendLine($"      <ows:Identifier{NsOws}>{id}</ows:Identifier>");
            // StylesFor always yields at least one style with exactly one marked default, because
            // it falls back to a synthetic "default" entry.
            foreach (var (styleId, isDefault) in StylesFor(resolved))
            {
                string? styleTitle = resolved.Workspace.FindStyle(styleId)?.Title
                    .Resolve(resolved.Workspace.DefaultLanguage, "tr");
                sb.AppendLine($"      <Style isDefault=\"{(isDefault ? "true" : "false")}\">");
                if (!string.IsNullOrWhiteSpace(styleTitle))
                    sb.AppendLine($"        <ows:Title{NsOws}>{System.Security.SecurityElement.Escape(styleTitle)}</ows:Title>");
                sb.AppendLine($"        <ows:Identifier{NsOws}>{System.Security.SecurityElement.Escape(styleId)}</ows:Identifier>");
                sb.AppendLine($"      </Style>");
            }

            // Raster formats only; the layer's cached formats come first.
            foreach (string fmt in TileFormats(resolved.Layer).Where(IsRasterFormat))
                sb.AppendLine($"      <Format>{fmt}</Format>");
            // GetFeatureInfo answer formats, advertised per layer.
            foreach (string fmt in InfoFormats)
                sb.AppendLine($"      <InfoFormat>{fmt}</InfoFormat>");

            // Only the matrix sets the layer can actually be rendered or served in.
            foreach (var gs in GridSetRegistry.ForLayer(resolved.Layer.GridSetIds))
            {
                gridsUsed.Add(gs.Id);
                sb.AppendLine($"      <TileMatrixSetLink><TileMatrixSet>{gs.Id}</TileMatrixSet></TileMatrixSetLink>");
            }
            // The template is host plus the current request path plus "/rest/", so a capabilities
            // document fetched at /{ws}/wmts points clients at the scoped path-form route.
            foreach (string fmt in TileFormats(resolved.Layer))
                sb.AppendLine($"      <ResourceURL format=\"{fmt}\" resourceType=\"tile\" template=\"{host}{ctx.Request.Path}/rest/{id}/{{Style}}/{{TileMatrixSet}}/{{TileMatrix}}/{{TileRow}}/{{TileCol}}.{ExtensionFor(fmt)}\"/>");
            sb.AppendLine($"    </Layer>");
        }

        // Layer groups: the group name is a tileable collection — publish it whenever WMTS
        // is switched on for the workspace, like an enabled member layer.
        foreach (var ws in catalog.Workspaces)
        {
            // Groups follow the same scope filter as layers but depend only on the workspace's
            // WMTS switch, not on any per-layer publishing.
            if (scope != null && ws.Id != scope) continue;
            if (!ws.IsServiceEnabled(ServiceProtocols.Wmts)) continue;
            foreach (var group in ws.LayerGroups)
            {
                // Unpublished groups and groups with no member layers are left out of Contents.
                if (group.Status != LayerStatus.Published || group.LayerIds.Count == 0) continue;
                // Same ows:Identifier namespacing as the member layers above.
                string id = OgcShared.CollectionId(ws.Id, group.Id);
                // Always returns a box, falling back to the world extent, so the IsValid check
                // below only drops a box that is itself invalid.
                var extent = GroupExtent(ws, group);

                sb.AppendLine($"    <Layer>");
                sb.AppendLine($"      <ows:Title{NsOws}>{System.Security.SecurityElement.Escape(group.Title.Resolve(ws.DefaultLanguage, "tr"))}</ows:Title>");
                string? abs = group.Abstract.Resolve(ws.DefaultLanguage, "tr");
                if (!string.IsNullOrEmpty(abs))
                    sb.AppendLine($"      <ows:Abstract{NsOws}>{System.Security.SecurityElement.Escape(abs)}</ows:Abstract>");
                if (extent.IsValid)
                {
                    sb.AppendLine($"      <ows:WGS84BoundingBox{NsOws}>");
                    sb.AppendLine($"        <ows:LowerCorner>{Inv(extent.MinX)} {Inv(extent.MinY)}</ows:LowerCorner>");
                    sb.AppendLine($"        <ows:UpperCorner>{Inv(extent.MaxX)} {Inv(extent.MaxY)}</ows:UpperCorner>");
                    sb.AppendLine($"      </ows:WGS84BoundingBox>");
                }
                sb.AppendLine($"      <ows:Identifier{NsOws}>{id}</ows:Identifier>");
                // Groups advertise only the synthetic "default" style, PNG and JPEG, and the
                // registry's default grid set.
                sb.AppendLine($"      <Style isDefault=\"true\"><ows:Identifier{NsOws}>default</ows:Identifier></Style>");
                sb.AppendLine($"      <Format>image/png</Format>");
                sb.AppendLine($"      <Format>image/jpeg</Format>");
                gridsUsed.Add(GridSetRegistry.Default.Id);
                sb.AppendLine($"      <TileMatrixSetLink><TileMatrixSet>{GridSetRegistry.Default.Id}</TileMatrixSet></TileMatrixSetLink>");
                sb.AppendLine($"      <ResourceURL format=\"image/png\" resourceType=\"tile\" template=\"{host}{ctx.Request.Path}/rest/{id}/{{Style}}/{{TileMatrixSet}}/{{TileMatrix}}/{{TileRow}}/{{TileCol}}.png\"/>");
                sb.AppendLine($"      <ResourceURL format=\"image/jpeg\" resourceType=\"tile\" template=\"{host}{ctx.Request.Path}/rest/{id}/{{Style}}/{{TileMatrixSet}}/{{TileMatrix}}/{{TileRow}}/{{TileCol}}.jpg\"/>");
                sb.AppendLine($"    </Layer>");
            }
        }

        // When nothing is published, the default set is still written so Contents is never empty
        // of TileMatrixSet definitions.
        if (gridsUsed.Count == 0) gridsUsed.Add(GridSetRegistry.Default.Id);
        // Ordinal sorting keeps the order of TileMatrixSet elements stable from one request to the
        // next.
        foreach (string gsId in gridsUsed.OrderBy(s => s, StringComparer.Ordinal))
        {
            var gs = GridSetRegistry.Find(gsId);
            if (gs != null) sb.Append(TileMatrixSetXml(gs));
        }

        sb.AppendLine($"  </Contents>");
        // xlink is declared on this element itself, because the root element does not declare it.
        sb.AppendLine($"  <ServiceMetadataURL xlink:href=\"{baseUrl}?REQUEST=GetCapabilities\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"/>");
        sb.AppendLine($"</Capabilities>");
        return sb.ToString();
    }

    /// <summary>Default style first (WMTS requires exactly one default Style per Layer), then the rest.</summary>
    private static IEnumerable<(string id, bool isDefault)> StylesFor(ResolvedLayer r)
    {
        // Case-insensitive de-duplication keeps a style listed under two spellings from appearing
        // twice. For example, default "a" with StyleIds ["A", "b"] yields ("a", true) then ("b",
        // false).
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? def = r.Layer.DefaultStyleId;
        if (!string.IsNullOrEmpty(def) && seen.Add(def!)) yield return (def!, true);
        foreach (string s in r.Layer.StyleIds)
            if (!string.IsNullOrEmpty(s) && seen.Add(s)) yield return (s, seen.Count == 1);
        // A layer with no styles still advertises one default style, named "default", which
        // ProduceTileAsync also accepts.
        if (seen.Count == 0) yield return ("default", true);
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the server's culture, as the
    /// XML requires.
    /// </summary>
    private static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A group's lon/lat extent: the authored box when present, else the union of the
    /// member layers' extents, else the whole world.
    /// </summary>
    private static BoundingBox GroupExtent(Workspace ws, LayerGroup g)
    {
        // An authored box is used only when it is valid and in EPSG:4326; otherwise it falls
        // through to the member union.
        if (g.Extent is { IsValid: true, Srid: 4326 } authored) return authored;
        // The starting values are the opposite extremes, so the first member extent replaces them
        // entirely.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;
        foreach (string layerId in g.LayerIds)
        {
            var l = ws.FindLayer(layerId);
            // Missing layers, and layers without a valid EPSG:4326 extent, are skipped rather than
            // converted.
            if (l?.Extent is not { IsValid: true } e || e.Srid != 4326) continue;
            any = true;
            minX = Math.Min(minX, e.MinX); minY = Math.Min(minY, e.MinY);
            maxX = Math.Max(maxX, e.MaxX); maxY = Math.Max(maxY, e.MaxY);
        }
        // For example, members (0,0,10,10) and (5,-5,20,8) give (0,-5,20,10); with no usable
        // member the result is BoundingBox.World.
        return any ? new BoundingBox(minX, minY, maxX, maxY, 4326) : BoundingBox.World;
    }

    /// <summary>True for image MIME types (advertised as Format; vector tiles are not).</summary>
    private static bool IsRasterFormat(string mime) => mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Effective tile formats for a layer: its authored raster CacheFormats, plus PNG and JPEG
    /// always, and MVT when no cache formats are set or pbf is cached.
    /// </summary>
    private static IEnumerable<string> TileFormats(LayerConfig layer)
    {
        // A list is used rather than a set to keep the authored order, so cached formats are
        // listed first.
        var f = new List<string>();
        foreach (string map in layer.CacheFormats)
        {
            // Unrecognised cache-format names, pbf among them, map to null and add no image
            // format.
            string? mime = map.ToLowerInvariant() switch { "png" => "image/png", "jpg" or "jpeg" => "image/jpeg",
                "webp" => "image/webp", _ => null };
            if (mime is not null && !f.Contains(mime)) f.Add(mime);
        }
        if (!f.Contains("image/png")) f.Add("image/png");
        if (!f.Contains("image/jpeg")) f.Add("image/jpeg");
        // For example, CacheFormats ["webp","png"] gives webp, png, jpeg with no vector type,
        // while an empty list gives png, jpeg and the vector type.
        if (layer.CacheFormats.Count == 0 || layer.CachesFormat("pbf")) f.Add("application/vnd.mapbox-vector-tile");
        return f;
    }

    /// <summary>
    /// Any type not listed, including image/png, maps to "png", and the results line up with
    /// MimeForExtension for the route.
    /// </summary>
    private static string ExtensionFor(string mime) => mime switch
    {
        "image/jpeg" => "jpg",
        "image/webp" => "webp",
        "application/vnd.mapbox-vector-tile" => "pbf",
        _ => "png"
    };

    /// <summary>GetFeatureInfo formats the service can produce.</summary>
    private static readonly string[] InfoFormats = { "application/json", "text/xml", "text/plain" };

    /// <summary>WMTS 1.0.0 TileMatrixSet definition for one grid set.</summary>
    private static string TileMatrixSetXml(GridSet gs)
    {
        const string NsOws = " xmlns:ows=\"http://www.opengis.net/ows/1.1\"";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"    <TileMatrixSet>");
        sb.AppendLine($"      <ows:Identifier{NsOws}>{gs.Id}</ows:Identifier>");
        sb.AppendLine($"      <ows:SupportedCRS{NsOws}>{gs.CrsUrn}</ows:SupportedCRS>");

        // Matrix levels run from 0 to MaxLevel inclusive, and each level's identifier is its
        // number, which is the form the TILEMATRIX parsing above accepts.
        for (int z = 0; z <= gs.MaxLevel; z++)
        {
            sb.AppendLine($"      <TileMatrix>");
            sb.AppendLine($"        <ows:Identifier{NsOws}>{z}</ows:Identifier>");
            sb.AppendLine($"        <ScaleDenominator>{Inv(gs.ScaleDenominator(z))}</ScaleDenominator>");

            // WMTS orders TopLeftCorner by the set's CRS axes: lat,lon for geographic
            // 4326/4258, easting,northing for the projected sets.
            bool yx = gs.CrsUrn.Contains("EPSG::4326", StringComparison.Ordinal)
                      || gs.CrsUrn.Contains("EPSG::4258", StringComparison.Ordinal);
            // For example, a geographic 4326 set with MaxY 90 and MinX -180 writes "90 -180",
            // while a projected set writes MinX first.
            sb.AppendLine(yx
                ? $"        <TopLeftCorner>{Inv(gs.MaxY)} {Inv(gs.MinX)}</TopLeftCorner>"
                : $"        <TopLeftCorner>{Inv(gs.MinX)} {Inv(gs.MaxY)}</TopLeftCorner>");
            sb.AppendLine($"        <TileWidth>{gs.TileSize}</TileWidth>");
            sb.AppendLine($"        <TileHeight>{gs.TileSize}</TileHeight>");
            // Matrix width and height come from the grid set for each level, so sets whose
            // matrices are not square are described correctly.
            sb.AppendLine($"        <MatrixWidth>{gs.MatrixWidth(z)}</MatrixWidth>");
            sb.AppendLine($"        <MatrixHeight>{gs.MatrixHeight(z)}</MatrixHeight>");
            sb.AppendLine($"      </TileMatrix>");
        }
        sb.AppendLine($"    </TileMatrixSet>");
        return sb.ToString();
    }
}
