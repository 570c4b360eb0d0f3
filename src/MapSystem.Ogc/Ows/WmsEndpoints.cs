/*
 * Serves WMS 1.3.0 over HTTP GET. MapWms registers a global route and a workspace-prefixed route,
 * and both lead into HandleAsync, which dispatches on the REQUEST query value to the capabilities,
 * map, feature-info or legend handler. Each handler checks its query parameters in a fixed order
 * and answers the first failure as an XML ServiceExceptionReport through WmsException. Layer
 * references are resolved against the catalog with ServiceProtocols.Wms. GetMap hands the render
 * to a distributed renderer when one is registered and the request has no SLD_BODY or BGCOLOR;
 * otherwise it renders in-process. Capabilities are built as text, with an updateSequence taken
 * from the latest update time of layers, styles and groups.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Tiles.GridSets;
using MapSystem.DataStores.Abstractions;
using MapSystem.Rendering;
using MapSystem.Styles.Sld;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// WMS 1.3.0 endpoints: GetCapabilities, GetMap, GetFeatureInfo and
/// GetLegendGraphic, served globally and per workspace.
/// </summary>
public static class WmsEndpoints
{
    /// <summary>
    /// GetMap and GetLegendGraphic treat this style name as no style, so the layer default is used.
    /// In INSPIRE capabilities it is listed first, and its legend points at the layer's first real
    /// style.
    /// </summary>
    internal const string InspireDefaultStyle = "inspire_common:DEFAULT";
    /// <summary>
    /// Format element written inside every MetadataURL, which points at a CSW GetRecordById
    /// request.
    /// </summary>
    private const string MetadataFormat = "application/xml";

    /// <summary>
    /// Registers two GET routes that share one handler. With the default path they are "/wms" and
    /// "/{workspaceId}/wms". Returns app so registrations can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapWms(this IEndpointRouteBuilder app, string path = "/wms")
    {
        // Global route: scope is null, so layer references are resolved without a workspace scope.
        app.MapGet(path, (HttpContext ctx, ICatalog catalog, IMapRenderer renderer, IDataStoreFactory factory, CancellationToken ct) =>
            HandleAsync(ctx, catalog, renderer, factory, scope: null, ct));
        // Workspace route: an unknown workspace answers 404 before any parameter is read. A known
        // one passes its id as the scope, which is used for layer resolution and for filtering
        // capabilities.
        app.MapGet("/{workspaceId}" + path, (HttpContext ctx, ICatalog catalog, IMapRenderer renderer, IDataStoreFactory factory, string workspaceId, CancellationToken ct) =>
            catalog.GetWorkspace(workspaceId) is null
                ? Task.FromResult<IResult>(Results.NotFound())
                : HandleAsync(ctx, catalog, renderer, factory, workspaceId, ct));
        return app;
    }

    /// <summary>
    /// REQUEST is lowercased before the switch, so "GetMap", "GETMAP" and "getmap" all match. An
    /// absent or unknown value answers OperationNotSupported.
    /// </summary>
    private static async Task<IResult> HandleAsync(HttpContext ctx, ICatalog catalog, IMapRenderer renderer, IDataStoreFactory factory, string? scope, CancellationToken ct)
    {
        var q = ctx.Request.Query;
        var request = (q["REQUEST"].ToString() ?? "").ToLowerInvariant();
        // GetCapabilities first runs CheckUpdateSequence, and sends its result instead of the
        // document when it returns one. For GetMap, DistributedRenderer is looked up per request
        // and is null when no such service is registered.
        return request switch
        {
            "getcapabilities" => CheckUpdateSequence(catalog, q) is { } staleness
                ? staleness
                : Results.Content(BuildCapabilities(ctx, catalog, scope), "text/xml"),

            "getmap" => await GetMapAsync(
                ctx,
                catalog,
                renderer,
                ctx.RequestServices.GetService(typeof(DistributedRenderer)) as DistributedRenderer,
                q,
                scope,
                ct),

            "getfeatureinfo" => await GetFeatureInfoAsync(catalog, factory, q, scope, ct),

            "getlegendgraphic" => await LegendAsync(renderer, q, scope, ct),

            _ => WmsException("Unsupported WMS REQUEST.", "OperationNotSupported"),
        };
    }

    private static async Task<IResult> GetMapAsync(HttpContext ctx, ICatalog catalog, IMapRenderer renderer, DistributedRenderer? distributed, IQueryCollection q, string? scope, CancellationToken ct)
    {
        // Presence checks for the mandatory GetMap parameters. An SRS key also satisfies CRS, and
        // the CRS value is not checked for blank here; an empty CRS fails later in IsSupportedCrs
        // as InvalidCRS. Every other listed parameter must be present and non-blank.
        foreach (var required in new[] { "VERSION", "LAYERS", "CRS", "BBOX", "WIDTH", "HEIGHT", "FORMAT" })
            if (!(q.ContainsKey(required) || (required == "CRS" && q.ContainsKey("SRS")))
                || (required != "STYLES" && required != "CRS" && string.IsNullOrWhiteSpace(q[required].ToString())))
                return WmsException($"{required} parameter is required.", "MissingParameterValue");
        // STYLES only has to be present: "STYLES=" is valid and means the default style for every
        // layer.
        if (!q.ContainsKey("STYLES"))
            return WmsException("STYLES parameter is required (may be empty).", "MissingParameterValue");
        // Empty entries are dropped, so "a:x,,a:y" names two layers. A value made only of commas
        // leaves none and answers LayerNotDefined.
        var layerRefs = q["LAYERS"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty entries are kept here so each style stays aligned by index with its layer. With
        // LAYERS=a:x,a:y and STYLES=,night, a:x gets no style and a:y gets "night". When there are
        // fewer styles than layers, the remaining layers use their default.
        var styles = q["STYLES"].ToString().Split(',', StringSplitOptions.TrimEntries);
        if (layerRefs.Length == 0)
            return WmsException("LAYERS must include 'workspace:layer'.", "LayerNotDefined");
        // Each accepted layer reference paired with its chosen style, where null means the layer
        // default. The list keeps LAYERS order, and that order is passed to the renderers.
        var resolvedRefs = new List<((string WorkspaceId, string ResourceId) Ref, string? Style)>();
        for (var i = 0; i < layerRefs.Length; i++)
        {
            // A reference that cannot be split into workspace and layer for this scope answers
            // LayerNotDefined.
            var split = OgcShared.ResolveScopedLayer(layerRefs[i], scope);
            if (split is null)
                return WmsException($"LAYERS entry '{layerRefs[i]}' must be 'workspace:layer'.", "LayerNotDefined");
            var styleRef = i < styles.Length && styles[i].Length > 0 ? styles[i] : null;
            // The INSPIRE default name is folded to null, the same as an empty STYLES entry.
            if (string.Equals(styleRef, InspireDefaultStyle, StringComparison.Ordinal)) styleRef = null;
            // A name is accepted as a layer servable over WMS. Failing that, it is accepted as a
            // layer group of that workspace whose status is Published. Unpublished groups and
            // unknown names both answer LayerNotDefined.
            if (catalog.ResolveServable(split.Value.WorkspaceId, split.Value.LayerId, ServiceProtocols.Wms) is null)
            {
                var group = catalog.GetWorkspace(split.Value.WorkspaceId)?.FindLayerGroup(split.Value.LayerId);
                if (group is null || group.Status != LayerStatus.Published)
                    return WmsException($"Layer '{layerRefs[i]}' is not defined.", "LayerNotDefined");
            }
            // Only explicit style names are validated; StyleExists decides which names a layer or
            // group accepts.
            if (styleRef is not null && !StyleExists(catalog, split.Value.WorkspaceId, split.Value.LayerId, styleRef))
                return WmsException($"STYLES entry '{styleRef}' is not defined for layer '{layerRefs[i]}'.", "StyleNotDefined");
            // A reference is stored only after its layer and style checks pass, so the first bad
            // entry ends the request.
            resolvedRefs.Add((split.Value, styleRef));
        }
        // The first layer's workspace decides whether WMS is enabled. A disabled service answers
        // 404, not a service exception.
        var workspace = catalog.GetWorkspace(resolvedRefs[0].Ref.WorkspaceId);
        if (workspace?.IsServiceEnabled(ServiceProtocols.Wms) != true)
            return Results.NotFound();
        // Every referenced workspace must also have WMS enabled; one with WMS off anywhere in
        // LAYERS also answers 404.
        if (resolvedRefs.Any(t => catalog.GetWorkspace(t.Ref.WorkspaceId)?.IsServiceEnabled(ServiceProtocols.Wms) != true))
            return Results.NotFound();

        // Non-numeric WIDTH or HEIGHT answers MissingDimensionValue here. Numeric values of zero
        // or below pass this step and are rejected later as InvalidParameterValue.
        if (!int.TryParse(q["WIDTH"], out var width) || !int.TryParse(q["HEIGHT"], out var height))
            return WmsException("WIDTH/HEIGHT are required.", "MissingDimensionValue");
        // CRS takes precedence over the SRS name. VERSION is passed to ParseBbox, where it decides
        // whether geographic axes are swapped.
        var crs = q["CRS"].ToString() is { Length: > 0 } cs ? cs : q["SRS"].ToString();
        var version = q["VERSION"].ToString() is { Length: > 0 } vs ? vs : "1.3.0";
        // IsSupportedCrs accepts CRS:84 and any EPSG code that GridSetRegistry resolves.
        if (!IsSupportedCrs(crs))
            return WmsException($"CRS '{crs}' is not supported by this layer.", "InvalidCRS");
        // WMS 1.3.0 BBOX axis order follows the request CRS: CRS:84 is
        // minx,miny,maxx,maxy, while EPSG:4258 / EPSG:4326 use
        // miny,minx,maxy,maxx. EPSG:3857 has no weird order, so it falls through.
        var bbox = ParseBbox(q["BBOX"].ToString(), crs, version);
        // The comparisons are negated, so NaN coordinates fail as well. Unparseable BBOX text
        // becomes the world extent in ParseBbox and passes this check. Example: 10,0,5,5 in
        // EPSG:3857 gives MinX 10 and MaxX 5, and is rejected.
        if (!(bbox.MinX < bbox.MaxX) || !(bbox.MinY < bbox.MaxY))
            return WmsException(
                $"BBOX is not a valid rectangle ({Inv(bbox.MinX)},{Inv(bbox.MinY)},{Inv(bbox.MaxX)},{Inv(bbox.MaxY)}): " +
                "minx must be < maxx and miny < maxy.",
                "InvalidParameterValue");
        // Only the word "true", in any case, turns on transparency; any other value, including
        // "1", means opaque.
        var transparent = string.Equals(q["TRANSPARENT"], "true", StringComparison.OrdinalIgnoreCase);
        // Matching is by prefix against MapFormats, so a parameterised value such as "image/png;
        // mode=8bit" is accepted, and the full string goes to the renderer.
        var format = q["FORMAT"].ToString() is { Length: > 0 } fs ? fs : "image/png";
        if (!MapFormats.Any(m => format.StartsWith(m, StringComparison.OrdinalIgnoreCase)))
            return WmsException($"FORMAT '{format}' is not supported. Use {string.Join(", ", MapFormats)}.", "InvalidFormat");
        // Checked after FORMAT, so a request with both a bad format and a zero size reports
        // InvalidFormat.
        if (width <= 0 || height <= 0)
            return WmsException("WIDTH and HEIGHT must be positive integers.", "InvalidParameterValue");
        // EXCEPTIONS is only validated. Errors are reported as the XML report whichever accepted
        // value was given.
        var exceptions = q["EXCEPTIONS"].ToString();
        if (!string.IsNullOrWhiteSpace(exceptions) && !IsSupportedExceptionFormat(exceptions))
            return WmsException($"EXCEPTIONS '{exceptions}' is not supported. Use XML.", "InvalidFormat");
        // A blank BGCOLOR leaves bgArgb null. A non-blank value that does not parse is an error,
        // not ignored.
        var bgColor = q["BGCOLOR"].ToString();
        uint? bgArgb = null;
        if (!string.IsNullOrWhiteSpace(bgColor))
        {
            if (!TryParseBgColor(bgColor, out var parsed))
                return WmsException($"BGCOLOR '{bgColor}' must be 0xRRGGBB.", "InvalidParameterValue");
            bgArgb = parsed;
        }
        // SLD_BODY XML is converted by SldMapStyleImporter and serialized to JSON with
        // MapStyleJsonOpts; this JSON is what the renderer receives as sldDefinition. Only
        // XmlException is mapped to StyleNotDefined, and other import failures propagate.
        string? sldDefinition = null;
        var sldBody = q["SLD_BODY"].ToString();
        if (!string.IsNullOrWhiteSpace(sldBody))
        {
            try { sldDefinition = JsonSerializer.Serialize(SldMapStyleImporter.Import(sldBody), MapStyleJsonOpts); }
            catch (System.Xml.XmlException) { return WmsException("SLD_BODY is not valid SLD XML.", "StyleNotDefined"); }
        }
        // CQL_FILTER attribute filter on GetMap, validated with the style filter grammar.
        string? cqlFilter = null;
        // CQL_FILTER is checked with StyleFilter.TryParse and then passed on as the trimmed text,
        // not as a parsed object.
        var cqlParam = q["CQL_FILTER"].ToString();
        if (!string.IsNullOrWhiteSpace(cqlParam))
        {
            if (!StyleFilter.TryParse(cqlParam, out var cqlError))
                return WmsException("CQL_FILTER could not be parsed: " + cqlError, "InvalidParameterValue");
            cqlFilter = cqlParam.Trim();
        }

        // Dimension filters come from the first entry only. If that entry is a group,
        // ResolveServable returns null and no TIME or ELEVATION filter is built.
        var first = resolvedRefs[0];
        var firstResolved = catalog.ResolveServable(first.Ref.WorkspaceId, first.Ref.ResourceId, ServiceProtocols.Wms);
        // OgcShared.CombineFilters joins the TIME/ELEVATION filter with the CQL_FILTER text;
        // either side may be null.
        var mergedFilter = OgcShared.CombineFilters(firstResolved is not null ? OgcShared.DimensionFilter(firstResolved.Layer, q["TIME"].ToString(), q["ELEVATION"].ToString()) : null, cqlFilter);
        // Without SLD_BODY or BGCOLOR the render goes to the distributed
        // renderer when one is registered.
        if (distributed is not null && sldDefinition is null && bgArgb is null)
        {
            // The distributed renderer gets every layer spec in LAYERS order. It also gets a flag
            // that is true only for one plain layer, not a group or a multi-layer request.
            var specs = resolvedRefs.Select(t => new LayerRenderSpec(t.Ref.WorkspaceId, t.Ref.ResourceId, t.Style)).ToList();
            var singleLayer = resolvedRefs.Count == 1 && workspace.FindLayerGroup(first.Ref.ResourceId) is null;
            var (result, trace) = await distributed.RenderAsync(specs, bbox, width, height, format, transparent, mergedFilter, singleLayer, ct);
            // The render trace returned with the image is copied into the X-MapSystem-Render
            // response header.
            ctx.Response.Headers["X-MapSystem-Render"] = trace.ToHeader();
            return Results.Bytes(result.Content, result.ContentType);
        }
        // Single layer: rendered in-process with SLD, filters and background.
        if (resolvedRefs.Count == 1 && workspace.FindLayerGroup(first.Ref.ResourceId) is null)
        {
            // The in-process single-layer render carries everything: style, SLD JSON, merged
            // filter and background colour.
            var single = new RenderRequest(first.Ref.WorkspaceId, first.Ref.ResourceId, bbox, width, height, first.Style, format, transparent, sldDefinition, mergedFilter, bgArgb);
            var result = await renderer.RenderAsync(single, ct);
            return Results.Bytes(result.Content, result.ContentType);
        }

        // Layer GROUP or multi-layer compose.
        var multi = resolvedRefs.Select(t => new LayerRenderSpec(t.Ref.WorkspaceId, t.Ref.ResourceId, t.Style)).ToList();
        // The composite render for a group or several layers receives only the CQL_FILTER text.
        // SLD_BODY, BGCOLOR and the dimension filter are not passed on this path.
        var compResult = await renderer.RenderCompositeAsync(multi, bbox, width, height, format, transparent, cqlFilter, ct);
        return Results.Bytes(compResult.Content, compResult.ContentType);
    }

    /// <summary>GetFeatureInfo (WMS 1.3.0): pick features under a pixel of the
    /// displayed map. The pixel is mapped back to a geographic point through the
    /// BBOX the same way the forward transform maps geography to pixels.</summary>
    private static async Task<IResult> GetFeatureInfoAsync(ICatalog catalog, IDataStoreFactory factory, IQueryCollection q, string? scope, CancellationToken ct)
    {
        foreach (var required in new[] { "QUERY_LAYERS", "INFO_FORMAT", "I", "J" })
            if (string.IsNullOrWhiteSpace(q[required]) && !(required == "I" && q.ContainsKey("X")) && !(required == "J" && q.ContainsKey("Y")))
                return WmsException($"{required} parameter is required.", "MissingParameterValue");
        var infoFormat = q["INFO_FORMAT"].ToString();
        // Matching is by prefix, so "application/json; charset=utf-8" is accepted. The response
        // shape is chosen later by whether the value contains "xml".
        if (!InfoFormats.Any(f => infoFormat.StartsWith(f, StringComparison.OrdinalIgnoreCase)))
            return WmsException($"INFO_FORMAT '{infoFormat}' is not supported. Use {string.Join(", ", InfoFormats)}.", "InvalidFormat");
        // Split the same way as GetMap's LAYERS, with blank entries dropped. The first entry
        // selects the workspace whose WMS switch is checked below.
        var layerRefs = (q["QUERY_LAYERS"].ToString() is { Length: > 0 } ql ? ql : q["LAYERS"].ToString()).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (layerRefs.Length == 0) return WmsException("QUERY_LAYERS must include 'workspace:layer'.", "LayerNotDefined");
        var split = OgcShared.ResolveScopedLayer(layerRefs[0], scope);
        if (split is null) return WmsException("QUERY_LAYERS must include 'workspace:layer'.", "LayerNotDefined");
        // Each entry must be a published WMS layer or a published layer group;
        // any other entry answers LayerNotDefined.
        foreach (var entry in layerRefs)
        {
            // Every entry is validated before any query runs, so one unknown name fails the whole
            // request even when other names would match.
            var parts = OgcShared.ResolveScopedLayer(entry, scope);
            if (parts is not null
                && catalog.ResolveServable(parts.Value.WorkspaceId, parts.Value.LayerId, ServiceProtocols.Wms) is not null)
                continue;
            var group = parts is not null
                ? catalog.GetWorkspace(parts.Value.WorkspaceId)?.FindLayerGroup(parts.Value.LayerId)
                : null;
            if (group is not null && group.Status == LayerStatus.Published)
                continue;
            return WmsException($"QUERY_LAYERS entry '{entry}' is not defined.", "LayerNotDefined");
        }
        // Only the first entry's workspace is checked for WMS. A disabled or unknown workspace
        // answers 404.
        var workspace = catalog.GetWorkspace(split.Value.WorkspaceId);
        if (workspace?.IsServiceEnabled(ServiceProtocols.Wms) != true) return Results.NotFound();
        // Topmost-drawn layer first. A published layer group expands to its
        // member layers, also topmost first.
        var targets = new List<ResolvedLayer>();
        // Reversing the list puts the last-named entry first. This matters because results are cut
        // at FEATURE_COUNT, so hits from earlier targets take precedence.
        foreach (var entry in Enumerable.Reverse(layerRefs))
        {
            var entryParts = OgcShared.ResolveScopedLayer(entry, scope);
            if (entryParts is null) continue;
            // Groups are looked up in the workspace checked above. Their member layers are then
            // resolved in the entry's own workspace.
            var group = workspace.FindLayerGroup(entryParts.Value.LayerId);
            if (group is not null && group.Status == LayerStatus.Published)
            {
                // Group members that are not servable over WMS are skipped instead of failing the
                // request.
                foreach (var member in Enumerable.Reverse(group.LayerIds))
                {
                    var resolvedMember = catalog.ResolveServable(entryParts.Value.WorkspaceId, member, ServiceProtocols.Wms);
                    if (resolvedMember is not null) targets.Add(resolvedMember);
                }
                continue;
            }
            var resolved = catalog.ResolveServable(entryParts.Value.WorkspaceId, entryParts.Value.LayerId, ServiceProtocols.Wms);
            if (resolved is not null) targets.Add(resolved);
        }
        // When no entry resolves to a queryable layer, the request answers 404.
        if (targets.Count == 0) return Results.NotFound();

        // WIDTH and HEIGHT are not in the required list, but the pixel cannot be mapped back
        // without them, so they are checked here.
        if (!int.TryParse(q["WIDTH"], out var width) || !int.TryParse(q["HEIGHT"], out var height))
            return WmsException("WIDTH/HEIGHT are required.", "MissingDimensionValue");
        var i = ParseInt(q["I"], q["X"]);
        var j = ParseInt(q["J"], q["Y"]);
        if (i is null || j is null) return WmsException("Pixel coordinates (I/J or X/Y) are required.", "InvalidPoint");
        if (i < 0 || i >= width) return WmsException($"I must be between 0 and {width - 1}.", "InvalidPoint");
        if (j < 0 || j >= height) return WmsException($"J must be between 0 and {height - 1}.", "InvalidPoint");
        var crs = q["CRS"].ToString() is { Length: > 0 } cs ? cs : q["SRS"].ToString();
        var version = q["VERSION"].ToString() is { Length: > 0 } vs ? vs : "1.3.0";
        // The BBOX is parsed in request axis order and then converted to EPSG:4326, so the hit box
        // uses the same coordinates as the 4326 output queried below.
        var bbox = RenderMath.To4326(ParseBbox(q["BBOX"].ToString(), crs, version));
        var px = bbox.MinX + ((double)i.Value / width) * bbox.Width;
        var py = bbox.MaxY - ((double)j.Value / height) * bbox.Height;
        // Hit tolerance: four pixels of geography around the picked point.
        var halfWidth = bbox.Width / Math.Max(width, 1) * 4;
        // Continuing that example, each half-size is 10/100*4 = 0.4 degrees, so the hit box spans
        // 2.1 to 2.9 in x and 7.1 to 7.9 in y.
        var halfHeight = bbox.Height / Math.Max(height, 1) * 4;
        var hit = new BoundingBox(px - halfWidth, py - halfHeight, px + halfWidth, py + halfHeight, 4326);
        string? cqlFilter = null;
        var cqlParam = q["CQL_FILTER"].ToString();
        if (!string.IsNullOrWhiteSpace(cqlParam))
        {
            if (!StyleFilter.TryParse(cqlParam, out var cqlError))
                return WmsException("CQL_FILTER could not be parsed: " + cqlError, "InvalidParameterValue");
            cqlFilter = cqlParam.Trim();
        }
        // FEATURE_COUNT defaults to 10 when absent or not an integer, and is clamped to 1..10000:
        // 0 becomes 1 and 50000 becomes 10000.
        var featureCount = int.TryParse((string?)q["FEATURE_COUNT"], out var fc) ? Math.Clamp(fc, 1, 10000) : 10;
        var features = new List<Dictionary<string, object?>>();
        // Any exception from opening a store or querying it yields a JSON FeatureCollection with
        // no features and the exception message, whatever INFO_FORMAT was requested.
        try
        {
            // Targets are queried in order and share one limit. With FEATURE_COUNT=3 and two hits
            // in the first layer, only one feature is taken from the second layer.
            foreach (var target in targets)
            {
                var dataStore = factory.Open(target.DataStore);
                // Each store query uses the full count as its Limit; the shared cap across layers
                // comes from the break checks below.
                var query = new FeatureQuery
                {
                    Bbox = hit,
                    OutputSrid = 4326, Limit = featureCount, AttributeFilter = cqlFilter,
                };
                await foreach (var feature in dataStore.QueryAsync(target.Layer, query, ct))
                {
                    // Attributes are copied into a new dictionary with two extra keys, "__id" and
                    // "__layer". These overwrite any attributes that have the same names.
                    features.Add(new Dictionary<string, object?>(feature.Attributes) { ["__id"] = feature.Id, ["__layer"] = target.Layer.Id });
                    if (features.Count >= featureCount) break;
                }
                if (features.Count >= featureCount) break;
            }
        }
        catch (Exception ex) { return Results.Json(new { type = "FeatureCollection", features = Array.Empty<object>(), @error = ex.Message }); }
        return FeatureInfoResponse(features, infoFormat);
    }

    /// <summary>
    /// An INFO_FORMAT containing "xml" gets a flat XML document with one Feature element per hit
    /// and one child element per attribute. Any other format gets a FeatureCollection whose
    /// features carry properties only, with no geometry.
    /// </summary>
    private static IResult FeatureInfoResponse(List<Dictionary<string, object?>> features, string infoFormat)
    {
        if (infoFormat.Contains("xml", StringComparison.OrdinalIgnoreCase))
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><FeatureInfoResponse>");
            foreach (var f in features)
            {
                sb.Append("<Feature>");
                // Attribute names become element names through XmlName. Values are converted with
                // ToString and escaped, and null becomes empty text.
                foreach (var (k, v) in f) sb.Append($"<{XmlName(k)}>{System.Security.SecurityElement.Escape(v?.ToString() ?? "")}</{XmlName(k)}>");
                sb.Append("</Feature>");
            }
            sb.Append("</FeatureInfoResponse>");
            return Results.Content(sb.ToString(), "text/xml");
        }
        return Results.Json(new
        {
            type = "FeatureCollection",
            features = features.Select(p => new { type = "Feature", properties = p }),
        });
    }

    /// <summary>Feature lookup inside a hit box on a layer or a published
    /// layer group, answered in the GetFeatureInfo formats.</summary>
    internal static async Task<IResult> QueryPointAsync(ICatalog catalog, IServiceProvider services, string workspaceId, string layerId, BoundingBox hit, int featureCount, string infoFormat, CancellationToken ct)
    {
        // The caller supplies the hit box and feature count; no attribute filter is applied. An
        // unknown workspace answers 404.
        var workspace = catalog.GetWorkspace(workspaceId);
        if (workspace is null) return Results.NotFound();
        // A published layer group resolves to its member layers, topmost first.
        var targets = new List<ResolvedLayer>();
        var group = workspace.FindLayerGroup(layerId);
        // A group that is not Published falls through to a plain layer lookup under the same id.
        if (group is not null && group.Status == LayerStatus.Published)
        {
            foreach (var member in Enumerable.Reverse(group.LayerIds))
            {
                var resolvedMember = catalog.ResolveServable(workspaceId, member, ServiceProtocols.Wms);
                if (resolvedMember is not null) targets.Add(resolvedMember);
            }
        }
        else
        {
            var resolved = catalog.ResolveServable(workspaceId, layerId, ServiceProtocols.Wms);
            if (resolved is not null) targets.Add(resolved);
        }
        if (targets.Count == 0) return Results.NotFound();
        // The data store factory is taken from the given service provider; the cast and the
        // null-forgiving operator assume it is registered.
        var factory = (IDataStoreFactory)services.GetService(typeof(IDataStoreFactory))!;
        var features = new List<Dictionary<string, object?>>();
        try
        {
            // Uses the same shared-limit loop and error handling as GetFeatureInfoAsync, without
            // CQL_FILTER.
            foreach (var target in targets)
            {
                var dataStore = factory.Open(target.DataStore);
                var query = new FeatureQuery { Bbox = hit, OutputSrid = 4326, Limit = featureCount };
                await foreach (var feature in dataStore.QueryAsync(target.Layer, query, ct))
                {
                    features.Add(new Dictionary<string, object?>(feature.Attributes) { ["__id"] = feature.Id, ["__layer"] = target.Layer.Id });
                    if (features.Count >= featureCount) break;
                }
                if (features.Count >= featureCount) break;
            }
        }
        catch (Exception ex) { return Results.Json(new { type = "FeatureCollection", features = Array.Empty<object>(), @error = ex.Message }); }
        return FeatureInfoResponse(features, infoFormat);
    }

    /// <summary>
    /// Builds an element name from an attribute name. Each character that is not a letter, digit or
    /// underscore becomes an underscore, and an underscore is prefixed when the result is empty or
    /// starts with a digit. Example: "2nd name" becomes "_2nd_name".
    /// </summary>
    private static string XmlName(string raw)
    {
        var name = new string(raw.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
        return name.Length > 0 && !char.IsDigit(name[0]) ? name : "_" + name;
    }

    /// <summary>
    /// Only the first name in LAYER is used, so "a:x,a:y" draws the legend of a:x. An empty STYLE
    /// or the INSPIRE default means the layer default, and the renderer's bytes and content type
    /// are returned as they are.
    /// </summary>
    private static async Task<IResult> LegendAsync(IMapRenderer renderer, IQueryCollection q, string? scope, CancellationToken ct)
    {
        var split = OgcShared.ResolveScopedLayer(FirstLayer(q["LAYER"].ToString()), scope);
        if (split is null)
            return WmsException("LAYER must be 'workspace:layer'.", "LayerNotDefined");
        var style = q["STYLE"].ToString() is { Length: > 0 } ls && ls != InspireDefaultStyle ? ls : null;
        var result = await renderer.RenderLegendAsync(split.Value.WorkspaceId, split.Value.LayerId, style, ct);
        return Results.Bytes(result.Content, result.ContentType);
    }

    /// <summary>
    /// Example: "a:x,a:y" gives "a:x", and an empty or all-comma value gives "".
    /// </summary>
    private static string FirstLayer(string layersCsv) =>
        layersCsv.Split(',', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>
    /// Returns the first value that parses as an integer, or null when neither does.
    /// </summary>
    private static int? ParseInt(string? a, string? b) =>
        int.TryParse(a, out var x) ? x : (int.TryParse(b, out var y) ? y : null);

    /// <summary>
    /// Parse a BBOX in the request's axis order: under WMS 1.3 the geographic
    /// EPSG:4326 / EPSG:4258 are lat/lon and get swapped. Unparseable input
    /// yields the world extent.
    /// </summary>
    private static BoundingBox ParseBbox(string bbox, string crs, string version = "1.3.0")
    {
        // The SRID comes from the lenient parser, which defaults to 4326.
        var srid = ParseEpsg(crs);
        // CRS:84 is lon/lat under every version, and ParseEpsg maps it to 4326, so it has to be
        // excluded explicitly or it would be swapped.
        var axisOrderNeverSwaps = crs.Contains("CRS:84", StringComparison.OrdinalIgnoreCase)
            || crs.Contains("CRS84", StringComparison.OrdinalIgnoreCase);
        // Axes are swapped only for 1.3.x requests in EPSG:4326 or EPSG:4258. Example:
        // VERSION=1.3.0, CRS=EPSG:4326 and BBOX=40,-5,45,3 give MinX -5, MinY 40, MaxX 3 and MaxY
        // 45. The same text with VERSION=1.1.1 is kept as given.
        var swapAxes = version.StartsWith("1.3") && !axisOrderNeverSwaps && srid is 4326 or 4258;
        var parts = bbox.Split(',');
        // Exactly four comma-separated invariant-culture numbers are required. A fifth value, such
        // as a trailing CRS name, makes the whole BBOX unparseable.
        if (parts.Length == 4
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b)
            && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var c)
            && double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
        {
            return swapAxes ? new BoundingBox(b, a, d, c, srid) : new BoundingBox(a, b, c, d, srid);
        }
        // Unparseable input falls back to the world extent, so callers render or query the whole
        // world instead of reporting an error.
        return BoundingBox.World;
    }

    /// <summary>
    /// A blank CRS is unsupported and CRS:84 is always supported. Any other value must yield an
    /// EPSG code above 1000 that GridSetRegistry resolves, and an exception from the registry
    /// counts as unsupported.
    /// </summary>
    private static bool IsSupportedCrs(string crs)
    {
        if (string.IsNullOrWhiteSpace(crs)) return false;
        if (crs.Contains("CRS:84", StringComparison.OrdinalIgnoreCase)) return true;
        var srid = ParseEpsgStrict(crs);
        if (srid is null) return false;
        try { return GridSetRegistry.ForEpsg(srid.Value) is not null; }
        catch { return false; }
    }

    private static int? ParseEpsgStrict(string crs)
    {
        // These two codes are mapped to 3857 before any other parsing.
        if (crs.Contains("900913") || crs.Contains("102100")) return 3857;
        // Taking the number after the last colon handles both "EPSG:3857" and
        // "urn:ogc:def:crs:EPSG::3857".
        var colon = crs.LastIndexOf(':');
        if (colon >= 0 && int.TryParse(crs[(colon + 1)..], out var value) && value > 1000) return value;
        // Fallback: all digits in the string are joined, so "EPSG3035" gives 3035. A result of
        // 1000 or less, or no digits at all, gives null.
        var digits = new string(crs.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var code) && code > 1000 ? code : null;
    }

    /// <summary>
    /// Lenient counterpart of ParseEpsgStrict, used for bounding-box SRIDs. Blank, CRS:84 and
    /// unparseable input all give 4326 instead of null.
    /// </summary>
    private static int ParseEpsg(string crs)
    {
        if (string.IsNullOrWhiteSpace(crs)) return 4326;
        if (crs.Contains("900913") || crs.Contains("102100")) return 3857;
        if (crs.Contains("CRS:84", StringComparison.OrdinalIgnoreCase)) return 4326;
        // The joined digits are used only when the number after the last colon is absent, not an
        // integer or not above 1000.
        var digits = new string(crs.Where(char.IsDigit).ToArray());
        var colon = crs.LastIndexOf(':');
        if (colon >= 0 && int.TryParse(crs[(colon + 1)..], out var code) && code > 1000)
            return code;
        return int.TryParse(digits, out var value) && value > 1000 ? value : 4326;
    }

    /// <summary>
    /// Names are compared case-insensitively: DefaultStyleId "roads" with StyleIds "Roads" and
    /// "night" yields "roads" and "night". BuildCapabilities relies on this sequence never being
    /// empty.
    /// </summary>
    private static IEnumerable<string> StyleIdsFor(ResolvedLayer r)
    {
        // First-class layer styles: DefaultStyleId followed by the named custom
        // styles, deduplicated. Falls back to "default" when the layer names none.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var def = r.Layer.DefaultStyleId;
        if (!string.IsNullOrEmpty(def) && seen.Add(def)) yield return def;
        foreach (var s in r.Layer.StyleIds)
            if (!string.IsNullOrEmpty(s) && seen.Add(s)) yield return s;
        if (seen.Count == 0) yield return "default";
    }

    /// <summary>
    /// Web defaults give camelCase property names, and null properties are left out of the SLD_BODY
    /// JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions MapStyleJsonOpts =
        new(System.Text.Json.JsonSerializerDefaults.Web)
        { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Listed in capabilities and matched by prefix in GetMap.
    /// </summary>
    private static readonly string[] MapFormats = { "image/png", "image/jpeg", "image/webp" };
    /// <summary>
    /// Listed for GetFeatureInfo in capabilities and matched by prefix there.
    /// </summary>
    private static readonly string[] InfoFormats = { "application/json", "text/xml" };

    /// <summary>
    /// Layers come from catalog.LayersWithProtocol and are filtered by scope. Published layer
    /// groups with members follow them, taken only from workspaces with WMS enabled. All named
    /// layers sit inside one unnamed root Layer that declares the common CRS list.
    /// </summary>
    private static string BuildCapabilities(HttpContext ctx, ICatalog catalog, string? scope)
    {
        // baseUrl is the request URL without its query, so the workspace route advertises its own
        // path in every OnlineResource.
        var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{ctx.Request.Path}";
        var scopedWorkspace = scope is null ? null : catalog.GetWorkspace(scope);
        var inspire = InspireSupport.Enabled(scopedWorkspace);
        // On the global route lang is null, so Resolve falls back to each workspace's default
        // language.
        var lang = scopedWorkspace is null ? null : InspireSupport.ResolveLanguage(scopedWorkspace, ctx.Request.Query["LANGUAGE"].ToString());
        // CSW endpoint for the MetadataURL links, scoped the same way as this service.
        var cswUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{(scope is null ? "" : "/" + scope)}/csw";
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // updateSequence is CapabilitiesSequence, the unix seconds of the latest change.
        // CheckUpdateSequence compares later requests against this value.
        sb.AppendLine($"<WMS_Capabilities version=\"1.3.0\" updateSequence=\"{CapabilitiesSequence(catalog)}\" xmlns=\"http://www.opengis.net/wms\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"{(inspire ? " xmlns:inspire_common=\"http://inspire.ec.europa.eu/schemas/common/1.0\" xmlns:inspire_vs=\"http://inspire.ec.europa.eu/schemas/inspire_vs/1.0\"" : "")} xsi:schemaLocation=\"http://www.opengis.net/wms http://schemas.opengis.net/wms/1.3.0/capabilities_1_3_0.xsd{(inspire ? " http://inspire.ec.europa.eu/schemas/inspire_vs/1.0 https://inspire.ec.europa.eu/schemas/inspire_vs/1.0/inspire_vs.xsd" : "")}\">");
        sb.AppendLine("  <Service>");
        sb.AppendLine("    <Name>WMS</Name>");
        sb.AppendLine("    <Title>MapSystem Map Service</Title>");
        sb.AppendLine("    <Abstract>OGC Web Map Service published by MapSystem.</Abstract>");
        sb.AppendLine("    <KeywordList><Keyword>WMS</Keyword><Keyword>map</Keyword><Keyword>MapSystem</Keyword></KeywordList>");
        sb.AppendLine($"    <OnlineResource xlink:href=\"{baseUrl}\"/>");
        sb.AppendLine("    <ContactInformation>");
        sb.AppendLine("      <ContactPersonPrimary>");
        sb.AppendLine("        <ContactPerson>MapSystem Administrator</ContactPerson>");
        sb.AppendLine("        <ContactOrganization>MapSystem</ContactOrganization>");
        sb.AppendLine("      </ContactPersonPrimary>");
        sb.AppendLine("      <ContactPosition>Service Administrator</ContactPosition>");
        sb.AppendLine("      <ContactAddress>");
        sb.AppendLine("        <AddressType>postal</AddressType>");
        sb.AppendLine("        <Address>Not specified</Address>");
        sb.AppendLine("        <City>Not specified</City>");
        sb.AppendLine("        <StateOrProvince>Not specified</StateOrProvince>");
        sb.AppendLine("        <PostCode>00000</PostCode>");
        sb.AppendLine("        <Country>Not specified</Country>");
        sb.AppendLine("      </ContactAddress>");
        sb.AppendLine("      <ContactVoiceTelephone>+00 000 000 0000</ContactVoiceTelephone>");
        sb.AppendLine("      <ContactElectronicMailAddress>admin@localhost</ContactElectronicMailAddress>");
        sb.AppendLine("    </ContactInformation>");
        sb.AppendLine("  </Service>");
        sb.AppendLine("  <Capability>");
        sb.AppendLine("    <Request>");
        WriteOperation("GetCapabilities", new[] { "text/xml" }, sb, baseUrl);
        WriteOperation("GetMap", MapFormats, sb, baseUrl);
        WriteOperation("GetFeatureInfo", InfoFormats, sb, baseUrl);
        sb.AppendLine("    </Request>");
        sb.AppendLine("    <Exception><Format>XML</Format></Exception>");
        // The extended-capabilities time is the same sequence value turned back into a time;
        // Math.Max keeps it at the epoch or later.
        if (inspire)
            InspireSupport.WriteExtendedCapabilities(sb, "    ", "inspire_vs", "view", "infoMapAccessService",
                baseUrl + "?SERVICE=WMS&REQUEST=GetCapabilities", scopedWorkspace, lang,
                DateTimeOffset.FromUnixTimeSeconds(Math.Max(0L, CapabilitiesSequence(catalog))));
        sb.AppendLine("    <Layer>");
        sb.AppendLine("    <Title>MapSystem</Title>");
        sb.AppendLine("    <CRS>EPSG:3857</CRS><CRS>EPSG:4326</CRS><CRS>EPSG:4258</CRS><CRS>EPSG:3035</CRS><CRS>CRS:84</CRS>");
        foreach (var l in catalog.LayersWithProtocol(MapSystem.Core.Domain.ServiceProtocols.Wms))
        {
            // A scoped route lists only the layers of its own workspace.
            if (scope is not null && l.Workspace.Id != scope) continue;
            var col = OgcShared.CollectionId(l.Workspace.Id, l.Layer.Id);
            sb.AppendLine("    <Layer queryable=\"1\">");
            sb.AppendLine($"      <Name>{col}</Name>");
            sb.AppendLine($"      <Title>{System.Security.SecurityElement.Escape(Resolve(l.Layer.Title, l.Workspace, lang))}</Title>");
            var abs = Resolve(l.Layer.Abstract, l.Workspace, lang);
            // An empty abstract is replaced by a generated sentence built from the title, in the
            // workspace default language, and the workspace id.
            var absText = string.IsNullOrWhiteSpace(abs) ? l.Layer.Title.Resolve(l.Workspace.DefaultLanguage) + " — published by MapSystem from workspace '" + l.Workspace.Id + "'." : abs!;
            sb.AppendLine($"      <Abstract>{System.Security.SecurityElement.Escape(absText)}</Abstract>");
            sb.AppendLine($"      <KeywordList><Keyword>{System.Security.SecurityElement.Escape(l.Workspace.Id)}</Keyword><Keyword>{System.Security.SecurityElement.Escape(l.Layer.Id)}</Keyword><Keyword>{(l.Layer.GeometryType is { Length: > 0 } gtk ? System.Security.SecurityElement.Escape(gtk) : "feature")}</Keyword></KeywordList>");
            sb.AppendLine($"      {CrsList(l.Layer)}");
            // A missing or invalid extent is advertised as the world extent. Both boxes below read
            // the extent as lon/lat.
            var ex = l.Layer.Extent is { IsValid: true } e ? e : BoundingBox.World;
            sb.AppendLine("      <EX_GeographicBoundingBox>");
            sb.AppendLine($"        <westBoundLongitude>{Inv(ex.MinX)}</westBoundLongitude>");
            sb.AppendLine($"        <eastBoundLongitude>{Inv(ex.MaxX)}</eastBoundLongitude>");
            sb.AppendLine($"        <southBoundLatitude>{Inv(ex.MinY)}</southBoundLatitude>");
            sb.AppendLine($"        <northBoundLatitude>{Inv(ex.MaxY)}</northBoundLatitude>");
            sb.AppendLine("      </EX_GeographicBoundingBox>");
            // WMS 1.3.0 axis order for EPSG:4326 is lat/lon (minx=minY, miny=minX)
            sb.AppendLine($"      <BoundingBox CRS=\"EPSG:4326\" minx=\"{Inv(ex.MinY)}\" miny=\"{Inv(ex.MinX)}\" maxx=\"{Inv(ex.MaxY)}\" maxy=\"{Inv(ex.MaxX)}\"/>");
            // Declared TIME / ELEVATION dimensions
            var vector = l.Layer.Vector;
            // Dimension elements appear only when the vector config names the column. The default
            // attribute is empty when no default is set.
            if (!string.IsNullOrWhiteSpace(vector?.TimeColumn))
                sb.AppendLine($"      <Dimension name=\"time\" units=\"ISO8601\" default=\"{System.Security.SecurityElement.Escape(vector.TimeDefault ?? "")}\"/>");
            if (!string.IsNullOrWhiteSpace(vector?.ElevationColumn))
                sb.AppendLine($"      <Dimension name=\"elevation\" units=\"m\" default=\"{System.Security.SecurityElement.Escape(vector.ElevationDefault ?? "")}\"/>");
            if (inspire)
            {
                // Only with INSPIRE on: AuthorityURL and Identifier come from
                // InspireSupport.DatasetIdentifier, with the workspace id as the authority name.
                var (identifier, resourceUrl) = InspireSupport.DatasetIdentifier(l, $"{ctx.Request.Scheme}://{ctx.Request.Host}/{l.Workspace.Id}");
                sb.AppendLine($"      <AuthorityURL name=\"{System.Security.SecurityElement.Escape(l.Workspace.Id)}\"><OnlineResource xlink:type=\"simple\" xlink:href=\"{System.Security.SecurityElement.Escape(resourceUrl ?? "")}\"/></AuthorityURL>");
                sb.AppendLine($"      <Identifier authority=\"{System.Security.SecurityElement.Escape(l.Workspace.Id)}\">{System.Security.SecurityElement.Escape(identifier)}</Identifier>");
            }
            // CSW ISO 19115 GetRecordById response by the same layer id.
            sb.AppendLine("      <MetadataURL type=\"ISO19115:2003\">");
            sb.AppendLine($"        <Format>{MetadataFormat}</Format>");
            sb.AppendLine($"        <OnlineResource xlink:type=\"simple\" xlink:href=\"{System.Security.SecurityElement.Escape(cswUrl)}?SERVICE=CSW&amp;VERSION=2.0.2&amp;REQUEST=GetRecordById&amp;ID={System.Security.SecurityElement.Escape(col)}&amp;outputSchema=http://www.isotc211.org/2005/gmd\"/>");
            sb.AppendLine("      </MetadataURL>");
            var styleIds = StyleIdsFor(l).ToList();
            // With INSPIRE on, the pseudo-style is inserted first. StyleIdsFor always yields at
            // least one name, so after the insert styleIds[1] exists and is the real style it
            // stands for.
            if (inspire && styleIds.Count > 0)
                styleIds.Insert(0, InspireDefaultStyle);
            foreach (var styleId in styleIds)
            {
                var actualStyleId = styleId == InspireDefaultStyle ? styleIds[1] : styleId;
                // A style id with no matching workspace style still gets a Style element, titled
                // by its id, with a one-rule legend size.
                var style = l.Workspace.FindStyle(actualStyleId);
                var styleTitle = style is null ? null : Resolve(style.Title, l.Workspace, lang);
                sb.AppendLine("      <Style>");
                sb.AppendLine($"        <Name>{System.Security.SecurityElement.Escape(styleId)}</Name>");
                sb.AppendLine($"        <Title>{System.Security.SecurityElement.Escape(string.IsNullOrWhiteSpace(styleTitle) ? actualStyleId : styleTitle)}</Title>");
                // The legend size comes from the rule count of the style JSON; it is one rule when
                // there is no definition.
                var styleRuleCount = style?.Definition is { Length: > 0 } def ? CountStyleRules(def) : 1;
                var (legendW, legendH) = SkiaMapRenderer.LegendSize(styleRuleCount);
                sb.AppendLine($"        <LegendURL width=\"{legendW}\" height=\"{legendH}\">");
                sb.AppendLine("          <Format>image/png</Format>");
                // The LegendURL always names the real style, never the INSPIRE pseudo-style.
                sb.AppendLine($"          <OnlineResource xlink:type=\"simple\" xlink:href=\"{System.Security.SecurityElement.Escape(baseUrl)}?SERVICE=WMS&amp;VERSION=1.3.0&amp;REQUEST=GetLegendGraphic&amp;FORMAT=image/png&amp;LAYER={System.Security.SecurityElement.Escape(col)}&amp;STYLE={System.Security.SecurityElement.Escape(actualStyleId)}\"/>");
                sb.AppendLine("        </LegendURL>");
                sb.AppendLine("      </Style>");
            }
            sb.AppendLine("    </Layer>");
        }
        foreach (var ws in catalog.Workspaces)
        {
            if (scope is not null && ws.Id != scope) continue;
            // Workspaces with WMS disabled contribute no group entries.
            if (!ws.IsServiceEnabled(MapSystem.Core.Domain.ServiceProtocols.Wms)) continue;
            foreach (var group in ws.LayerGroups)
            {
                // Unpublished groups and groups without members are left out. Group entries carry
                // only the fixed CRS list, with no styles, dimensions or INSPIRE identifiers.
                if (group.Status != LayerStatus.Published || group.LayerIds.Count == 0) continue;
                var col = OgcShared.CollectionId(ws.Id, group.Id);
                var ext = GroupExtent(ws, group);
                sb.AppendLine("    <Layer queryable=\"1\">");
                sb.AppendLine($"      <Name>{col}</Name>");
                sb.AppendLine($"      <Title>{System.Security.SecurityElement.Escape(group.Title.Resolve(ws.DefaultLanguage))}</Title>");
                var gAbs = group.Abstract.Resolve(ws.DefaultLanguage);
                if (!string.IsNullOrEmpty(gAbs))
                    sb.AppendLine($"      <Abstract>{System.Security.SecurityElement.Escape(gAbs)}</Abstract>");
                sb.AppendLine($"      <CRS>EPSG:3857</CRS><CRS>EPSG:4326</CRS><CRS>EPSG:4258</CRS><CRS>EPSG:3035</CRS><CRS>CRS:84</CRS>");
                sb.AppendLine("      <EX_GeographicBoundingBox>");
                sb.AppendLine($"        <westBoundLongitude>{Inv(ext.MinX)}</westBoundLongitude>");
                sb.AppendLine($"        <eastBoundLongitude>{Inv(ext.MaxX)}</eastBoundLongitude>");
                sb.AppendLine($"        <southBoundLatitude>{Inv(ext.MinY)}</southBoundLatitude>");
                sb.AppendLine($"        <northBoundLatitude>{Inv(ext.MaxY)}</northBoundLatitude>");
                sb.AppendLine("      </EX_GeographicBoundingBox>");
                sb.AppendLine($"      <BoundingBox CRS=\"EPSG:4326\" minx=\"{Inv(ext.MinY)}\" miny=\"{Inv(ext.MinX)}\" maxx=\"{Inv(ext.MaxY)}\" maxy=\"{Inv(ext.MaxX)}\"/>");
                sb.AppendLine("      <MetadataURL type=\"ISO19115:2003\">");
                sb.AppendLine($"        <Format>{MetadataFormat}</Format>");
                sb.AppendLine($"        <OnlineResource xlink:type=\"simple\" xlink:href=\"{System.Security.SecurityElement.Escape(cswUrl)}?SERVICE=CSW&amp;VERSION=2.0.2&amp;REQUEST=GetRecordById&amp;ID={System.Security.SecurityElement.Escape(col)}&amp;outputSchema=http://www.isotc211.org/2005/gmd\"/>");
                sb.AppendLine("      </MetadataURL>");
                sb.AppendLine("    </Layer>");
            }
        }
        sb.AppendLine("    </Layer>");
        sb.AppendLine("  </Capability>");
        sb.AppendLine("</WMS_Capabilities>");
        return sb.ToString();
    }

    /// <summary>
    /// A valid group extent is used as it is. Otherwise the union of the members' valid extents is
    /// used: members 0,0,5,5 and 3,-2,8,4 give 0,-2,8,5. Members without a valid extent are
    /// ignored, and if none has one the result is the world extent.
    /// </summary>
    private static BoundingBox GroupExtent(Workspace ws, LayerGroup g)
    {
        if (g.Extent is { IsValid: true } e) return e;
        var minX = double.MaxValue; var minY = double.MaxValue; var maxX = double.MinValue; var maxY = double.MinValue;
        var valid = false;
        foreach (var memberId in g.LayerIds)
        {
            var member = ws.FindLayer(memberId);
            if (member?.Extent is { IsValid: true } me)
            {
                valid = true;
                minX = Math.Min(minX, me.MinX); minY = Math.Min(minY, me.MinY);
                maxX = Math.Max(maxX, me.MaxX); maxY = Math.Max(maxY, me.MaxY);
            }
        }
        return valid ? new BoundingBox(minX, minY, maxX, maxY, 4326) : BoundingBox.World;
    }

    /// <summary>
    /// The requested language is tried first, with the workspace default as fallback; a null
    /// request language means the default.
    /// </summary>
    private static string Resolve(LocalizedText t, Workspace w, string? langCode) =>
        t.Resolve(langCode ?? w.DefaultLanguage, w.DefaultLanguage);

    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator whatever the server culture.
    /// </summary>
    private static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>The layer's &lt;CRS&gt; elements: the common set including
    /// `CRS:84`, plus the layer's own SRID and the SRID of each assigned
    /// grid set, deduplicated.</summary>
    private static string CrsList(LayerConfig layer)
    {
        var crss = new List<string> { "EPSG:3857", "EPSG:4326", "EPSG:4258", "EPSG:3035", "CRS:84" };
        // 4326 is already in the list, so only other positive SRIDs are added. Distinct below also
        // drops repeats such as a grid set in 3857.
        if (layer.Srid is > 0 and not 4326) crss.Add($"EPSG:{layer.Srid}");
        foreach (var grid in GridSetRegistry.ForLayer(layer.GridSetIds))
            crss.Add($"EPSG:{grid.Srid}");
        // Example: a layer in 25832 with one 3857 grid set yields the five common entries followed
        // by EPSG:25832.
        return string.Concat(crss.Distinct(StringComparer.OrdinalIgnoreCase).Select(c => $"<CRS>{c}</CRS>"));
    }

    /// <summary>
    /// Each operation advertises GET only, at baseUrl followed by "?". GetLegendGraphic is served
    /// but not listed here.
    /// </summary>
    private static void WriteOperation(string name, string[] formats, StringBuilder sb, string baseUrl)
    {
        sb.AppendLine($"      <{name}>");
        foreach (var f in formats) sb.AppendLine($"        <Format>{f}</Format>");
        sb.AppendLine("        <DCPType><HTTP><Get>");
        sb.AppendLine($"          <OnlineResource xlink:href=\"{baseUrl}?\"/>");
        sb.AppendLine("        </Get></HTTP></DCPType>");
        sb.AppendLine($"      </{name}>");
    }

    /// <summary>
    /// The HTTP status defaults to 200, and the error is carried in the XML body. The code
    /// attribute is omitted when code is null, and the message is XML-escaped.
    /// </summary>
    internal static IResult WmsException(string message, string? code = null, int status = StatusCodes.Status200OK) =>
        Results.Content(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ServiceExceptionReport version=\"1.3.0\" xmlns=\"http://www.opengis.net/ogc\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.opengis.net/ogc http://schemas.opengis.net/wms/1.3.0/exceptions_1_3_0.xsd\">\n"
            + $"  <ServiceException{(code is null ? "" : " code=\"" + code + "\"")}>{System.Security.SecurityElement.Escape(message)}</ServiceException>\n" + "</ServiceExceptionReport>",
            "text/xml",
            statusCode: status);

    /// <summary>
    /// Counts the entries of the top-level "rules" array in a style JSON, with a minimum of 1.
    /// Invalid JSON, a missing property or a non-array value all give 1.
    /// </summary>
    private static int CountStyleRules(string definitionJson)
    {
        try
        {
            var doc = JsonDocument.Parse(definitionJson);
            if (doc.RootElement.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Array)
                return Math.Max(1, rules.GetArrayLength());
        }
        catch { }
        return 1;
    }

    /// <summary>max(UpdatedUtc) over WMS layers, their styles and the layer groups, in unix seconds.</summary>
    private static long CapabilitiesSequence(ICatalog catalog)
    {
        // The maximum starts at the epoch, so an empty catalog gives 0. Styles are looked up
        // through each layer's StyleIds. Group times are read from every workspace, whatever its
        // WMS setting.
        var latest = DateTimeOffset.UnixEpoch;
        foreach (var l in catalog.LayersWithProtocol(ServiceProtocols.Wms))
        {
            if (l.Layer.UpdatedUtc > latest) latest = l.Layer.UpdatedUtc;
            foreach (var sid in l.Layer.StyleIds)
                if (l.Workspace.FindStyle(sid)?.UpdatedUtc is { } su && su > latest) latest = su;
        }
        foreach (var ws in catalog.Workspaces)
            foreach (var group in ws.LayerGroups)
                if (group.UpdatedUtc > latest) latest = group.UpdatedUtc;
        // Whole seconds are used, so two changes within the same second share one sequence value.
        return latest.ToUnixTimeSeconds();
    }

    /// <summary>
    /// WMS 1.3.0 cache negotiation: a request carrying UPDATESEQUENCE equal to
    /// the current sequence gets an exception instead of the document; a higher
    /// value is rejected as invalid.
    /// </summary>
    private static IResult? CheckUpdateSequence(ICatalog catalog, IQueryCollection q)
    {
        // A blank UPDATESEQUENCE means no check. The value is parsed as a double, so "1000" and
        // "1000.0" compare equal. With a current value of 1000: 1000 gives CurrentUpdateSequence,
        // 1200 gives InvalidUpdateSequence, and 900 gives null, so the full document is sent.
        var requested = q["UPDATESEQUENCE"].ToString();
        if (string.IsNullOrWhiteSpace(requested)) return null;
        var current = CapabilitiesSequence(catalog);
        if (!double.TryParse(requested, NumberStyles.Float, CultureInfo.InvariantCulture, out var asked))
            return WmsException($"UPDATESEQUENCE '{requested}' is not a valid sequence number.", "InvalidUpdateSequence");
        if (asked == current)
            return WmsException("Capabilities document is current.", "CurrentUpdateSequence");
        if (asked > current)
            return WmsException($"UPDATESEQUENCE '{requested}' is higher than the current sequence.", "InvalidUpdateSequence");
        return null;
    }

    // ---- WMS 1.3.0 request validation -------------------------------------

    /// <summary>0xRRGGBB parameter value → AARRGGBB uint (BGCOLOR).</summary>
    private static bool TryParseBgColor(string raw, out uint argb)
    {
        // argb starts as uint.MaxValue and keeps it when parsing fails; callers use it only when
        // the method returns true.
        argb = uint.MaxValue;
        var hex = raw.Trim();
        // Accepts a "0x" prefix, a "#" prefix or no prefix.
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
        else if (hex.StartsWith('#')) hex = hex[1..];
        // Exactly six hex digits are required, so "0xFFF" and eight-digit values are refused.
        if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return false;
        // Alpha is forced to FF: "0xFF8800" gives 0xFFFF8800.
        argb = 0xFF000000u | rgb;
        return true;
    }

    /// <summary>
    /// Exact, case-insensitive match; each of the three accepted names yields the XML exception
    /// report.
    /// </summary>
    private static bool IsSupportedExceptionFormat(string value) =>
        value.Equals("XML", StringComparison.OrdinalIgnoreCase)
        || value.Equals("application/vnd.ogc.se_xml", StringComparison.OrdinalIgnoreCase)
        || value.Equals("text/xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>STYLES must be "default" or a style the layer actually carries.</summary>
    private static bool StyleExists(ICatalog catalog, string workspaceId, string layerId, string styleId)
    {
        // "default" passes for any layer or group name without a catalog lookup.
        if (styleId.Equals("default", StringComparison.OrdinalIgnoreCase)) return true;
        var workspace = catalog.GetWorkspace(workspaceId);
        if (workspace is null) return false;
        // Any other style name on a layer group is refused, because this check reads style lists
        // from layers only.
        if (workspace.FindLayerGroup(layerId) is not null) return false;
        var layer = catalog.ResolveServable(workspaceId, layerId, ServiceProtocols.Wms)?.Layer;
        if (layer is null) return false;
        // A style matches when it equals DefaultStyleId or any StyleIds entry, ignoring case.
        return string.Equals(layer.DefaultStyleId, styleId, StringComparison.OrdinalIgnoreCase)
            || layer.StyleIds.Any(s => string.Equals(s, styleId, StringComparison.OrdinalIgnoreCase));
    }
}
