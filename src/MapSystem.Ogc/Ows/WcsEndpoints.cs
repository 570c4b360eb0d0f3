/*
 * Serves WCS 2.0.1 key-value GET requests for raster layers published with the WCS protocol, on a
 * global route and on a per-workspace route. Both routes feed one dispatcher that switches on
 * REQUEST: capabilities lists each coverage with a WGS 84 box, DescribeCoverage writes a GML grid
 * description from the raster store's metadata, and GetCoverage turns SUBSET, SCALESIZE,
 * SCALEFACTOR and FORMAT into either a PNG from the map renderer or GeoTIFF bytes from the store.
 * Every data store is opened for a single call and disposed right after. Failures come back as OWS
 * exception reports.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Files.Raster;
using MapSystem.DataStores.Projection;
using MapSystem.Rendering;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// WCS 2.0.1 (KVP) endpoints: GetCapabilities, DescribeCoverage and GetCoverage over the raster
/// layers published for WCS, served globally and per workspace. A coverage id is
/// "{workspace}__{layer}"; under a workspace path the bare layer id works too.
/// </summary>
public static class WcsEndpoints
{
    /// <summary>
    /// Splits a coverage id into workspace and layer, and capabilities joins them with it:
    /// "base__dem" resolves to workspace "base" and layer "dem".
    /// </summary>
    private const string Separator = "__";

    /// <summary>Maps the service at <paramref name="path"/> and at /{workspace}<paramref name="path"/>.</summary>
    public static IEndpointRouteBuilder MapWcs(this IEndpointRouteBuilder app, string path = "/wcs")
    {
        // The global route has no scope, so coverages from every workspace are listed and an id
        // must carry its workspace part to resolve.
        app.MapGet(path, (HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, IMapRenderer renderer, CancellationToken ct) =>
            HandleAsync(ctx, catalog, factory, renderer, scope: null, ct));
        // An unknown workspace gets a plain 404 before the query is read; a known one becomes the
        // scope that narrows all three operations.
        app.MapGet("/{workspaceId}" + path, (HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, IMapRenderer renderer, string workspaceId, CancellationToken ct) =>
            catalog.GetWorkspace(workspaceId) is null
                ? Task.FromResult<IResult>(Results.NotFound())
                : HandleAsync(ctx, catalog, factory, renderer, workspaceId, ct));
        return app;
    }

    private static async Task<IResult> HandleAsync(HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, IMapRenderer renderer, string? scope, CancellationToken ct)
    {
        var q = ctx.Request.Query;
        // The value is lowercased so any casing of the operation name matches; a missing REQUEST
        // reads as "" and is answered with capabilities.
        return q["REQUEST"].ToString().ToLowerInvariant() switch
        {
            "getcapabilities" or "" => Results.Content(await CapabilitiesAsync(ctx, catalog, factory, scope), "application/xml"),
            "describecoverage" => await DescribeAsync(catalog, factory, q["COVERAGEID"].ToString(), scope),
            "getcoverage" => await GetCoverageAsync(catalog, factory, renderer, q, scope, ct),
            _ => WcsException("OperationNotSupported", "Unsupported WCS REQUEST.")
        };
    }

    /// <summary>
    /// Listing and lookup both go through this filter, so a layer that capabilities would not list
    /// cannot be described or fetched either.
    /// </summary>
    private static IEnumerable<ResolvedLayer> Coverages(ICatalog catalog, string? scope) =>
        catalog.LayersWithProtocol(ServiceProtocols.Wcs)
            .Where(r => r.Layer.Kind == LayerKind.Raster && (scope is null || r.Workspace.Id == scope));

    private static ResolvedLayer? ResolveCoverage(ICatalog catalog, string coverageId, string? scope)
    {
        var cut = coverageId.IndexOf(Separator, StringComparison.Ordinal);
        // cut > 0 requires text before the separator. Traces: "base__dem" gives ("base", "dem");
        // "dem" under scope "base" gives ("base", "dem"); "__dem" counts as a bare layer id.
        var (ws, layer) = cut > 0 ? (coverageId[..cut], coverageId[(cut + Separator.Length)..]) : (scope, coverageId);
        // A bare id on the global route has no workspace and fails, and a full id naming another
        // workspace fails under a workspace route.
        if (ws is null || (scope is not null && ws != scope)) return null;
        return Coverages(catalog, scope).FirstOrDefault(r => r.Workspace.Id == ws && r.Layer.Id == layer);
    }

    private static async Task<string> CapabilitiesAsync(HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, string? scope)
    {
        // The links are built from the incoming request, so they point back at whichever route,
        // global or workspace, was called.
        var url = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{ctx.Request.Path}";
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<wcs:Capabilities xmlns:wcs=\"http://www.opengis.net/wcs/2.0\" xmlns:ows=\"http://www.opengis.net/ows/2.0\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" version=\"2.0.1\">");
        sb.AppendLine("  <ows:ServiceIdentification><ows:Title>MapSystem Coverage Service</ows:Title><ows:ServiceType>urn:ogc:service:wcs</ows:ServiceType><ows:ServiceTypeVersion>2.0.1</ows:ServiceTypeVersion></ows:ServiceIdentification>");
        sb.AppendLine("  <ows:OperationsMetadata>");
        foreach (var op in new[] { "GetCapabilities", "DescribeCoverage", "GetCoverage" })
            sb.AppendLine($"    <ows:Operation name=\"{op}\"><ows:DCP><ows:HTTP><ows:Get xlink:href=\"{Escape(url)}\"/></ows:HTTP></ows:DCP></ows:Operation>");
        sb.AppendLine("  </ows:OperationsMetadata>");
        sb.AppendLine("  <wcs:ServiceMetadata><wcs:formatSupported>image/tiff</wcs:formatSupported><wcs:formatSupported>image/png</wcs:formatSupported></wcs:ServiceMetadata>");
        sb.AppendLine("  <wcs:Contents>");
        foreach (var r in Coverages(catalog, scope))
        {
            // Each layer without a valid catalogue extent opens its store here; a store that is
            // not raster yields the world box.
            var e = await Wgs84ExtentAsync(factory, r);
            sb.AppendLine("    <wcs:CoverageSummary>");
            sb.AppendLine($"      <ows:Title>{Escape(r.Layer.Title.Resolve(r.Workspace.DefaultLanguage, "tr"))}</ows:Title>");
            // The full "{workspace}__{layer}" form is always written, so a listed id resolves on
            // both routes.
            sb.AppendLine($"      <wcs:CoverageId>{Escape(r.Workspace.Id + Separator + r.Layer.Id)}</wcs:CoverageId>");
            sb.AppendLine("      <wcs:CoverageSubtype>RectifiedGridCoverage</wcs:CoverageSubtype>");
            sb.AppendLine($"      <ows:WGS84BoundingBox><ows:LowerCorner>{Inv(e.MinX)} {Inv(e.MinY)}</ows:LowerCorner><ows:UpperCorner>{Inv(e.MaxX)} {Inv(e.MaxY)}</ows:UpperCorner></ows:WGS84BoundingBox>");
            sb.AppendLine("    </wcs:CoverageSummary>");
        }
        sb.AppendLine("  </wcs:Contents>");
        sb.AppendLine("</wcs:Capabilities>");
        return sb.ToString();
    }

    private static async Task<IResult> DescribeAsync(ICatalog catalog, IDataStoreFactory factory, string coverageId, string? scope)
    {
        // A blank id fails before any XML is written.
        if (string.IsNullOrWhiteSpace(coverageId)) return WcsException("MissingParameterValue", "COVERAGEID is required.", "coverageId");
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<wcs:CoverageDescriptions xmlns:wcs=\"http://www.opengis.net/wcs/2.0\" xmlns:gml=\"http://www.opengis.net/gml/3.2\" xmlns:gmlcov=\"http://www.opengis.net/gmlcov/1.0\" xmlns:swe=\"http://www.opengis.net/swe/2.0\">");
        // COVERAGEID may list several ids, comma separated; each must exist.
        foreach (var id in coverageId.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var r = ResolveCoverage(catalog, id, scope);
            var info = r is null ? null : await WithRasterAsync(factory, r, s => s.DescribeCoverage(r.Layer));
            // One bad id fails the whole response with 404, even when earlier ids in the list
            // described fine.
            if (info is null) return WcsException("NoSuchCoverage", $"Coverage '{id}' is not offered.", "coverageId", StatusCodes.Status404NotFound);

            var gt = info.GeoTransform;
            // gt[0] and gt[3] are read as the origin and gt[1] and gt[5] as per-pixel steps; the
            // rotation terms gt[2] and gt[4] do not enter the envelope. Example: gt[3] = 40, gt[5]
            // = -0.01, Height = 100 gives 40 + 100 × -0.01 = 39, ordered to (39, 40).
            var (minX, maxX) = Order(gt[0], gt[0] + info.Width * gt[1]);
            var (minY, maxY) = Order(gt[3], gt[3] + info.Height * gt[5]);
            // A coverage without an EPSG code is described as EPSG 4326.
            var srs = $"http://www.opengis.net/def/crs/EPSG/0/{info.Epsg ?? 4326}";
            // A geographic CRS (EPSG order latitude, longitude) lists its axes and corners as Lat Long.
            var labels = info.Geographic ? "Lat Long" : "E N";
            // Corners, the origin and the offset vectors all go through this swap, so every
            // coordinate in a geographic description is in the same Lat Long order.
            string Corner(double x, double y) => info.Geographic ? $"{Inv(y)} {Inv(x)}" : $"{Inv(x)} {Inv(y)}";
            var gmlId = Escape(id);
            sb.AppendLine($"  <wcs:CoverageDescription gml:id=\"{gmlId}\">");
            sb.AppendLine($"    <gml:boundedBy><gml:Envelope srsName=\"{srs}\" axisLabels=\"{labels}\" srsDimension=\"2\"><gml:lowerCorner>{Corner(minX, minY)}</gml:lowerCorner><gml:upperCorner>{Corner(maxX, maxY)}</gml:upperCorner></gml:Envelope></gml:boundedBy>");
            sb.AppendLine($"    <wcs:CoverageId>{gmlId}</wcs:CoverageId>");
            // Grid limits are inclusive cell indices, so a 512 × 256 raster is written as high
            // "511 255".
            sb.AppendLine($"    <gml:domainSet><gml:RectifiedGrid gml:id=\"grid-{gmlId}\" dimension=\"2\"><gml:limits><gml:GridEnvelope><gml:low>0 0</gml:low><gml:high>{info.Width - 1} {info.Height - 1}</gml:high></gml:GridEnvelope></gml:limits><gml:axisLabels>{labels}</gml:axisLabels>");
            sb.AppendLine($"      <gml:origin><gml:Point gml:id=\"origin-{gmlId}\" srsName=\"{srs}\"><gml:pos>{Corner(gt[0], gt[3])}</gml:pos></gml:Point></gml:origin>");
            // The first offset vector is the column step (gt[1], gt[4]), the second the row step
            // (gt[2], gt[5]).
            sb.AppendLine($"      <gml:offsetVector srsName=\"{srs}\">{Corner(gt[1], gt[4])}</gml:offsetVector><gml:offsetVector srsName=\"{srs}\">{Corner(gt[2], gt[5])}</gml:offsetVector>");
            sb.AppendLine("    </gml:RectifiedGrid></gml:domainSet>");
            sb.AppendLine("    <gmlcov:rangeType><swe:DataRecord>");
            foreach (var band in info.Bands)
            {
                // A nil value is written only for a band that reports NoData.
                var nil = band.NoData is { } nd ? $"<swe:nilValues><swe:NilValues><swe:nilValue reason=\"http://www.opengis.net/def/nil/OGC/0/missing\">{Inv(nd)}</swe:nilValue></swe:NilValues></swe:nilValues>" : "";
                sb.AppendLine($"      <swe:field name=\"{Escape(band.Name)}\"><swe:Quantity definition=\"{Escape(band.DataType)}\">{nil}</swe:Quantity></swe:field>");
            }
            sb.AppendLine("    </swe:DataRecord></gmlcov:rangeType>");
            sb.AppendLine("    <wcs:ServiceParameters><wcs:CoverageSubtype>RectifiedGridCoverage</wcs:CoverageSubtype><wcs:nativeFormat>image/tiff</wcs:nativeFormat></wcs:ServiceParameters>");
            sb.AppendLine("  </wcs:CoverageDescription>");
        }
        sb.AppendLine("</wcs:CoverageDescriptions>");
        return Results.Content(sb.ToString(), "application/xml");
    }

    private static async Task<IResult> GetCoverageAsync(ICatalog catalog, IDataStoreFactory factory, IMapRenderer renderer, IQueryCollection q, string? scope, CancellationToken ct)
    {
        var coverageId = q["COVERAGEID"].ToString();
        if (string.IsNullOrWhiteSpace(coverageId)) return WcsException("MissingParameterValue", "COVERAGEID is required.", "coverageId");
        var r = ResolveCoverage(catalog, coverageId, scope);
        // Unlike DescribeCoverage, COVERAGEID here is taken whole and not split on commas.
        if (r is null) return WcsException("NoSuchCoverage", $"Coverage '{coverageId}' is not offered.", "coverageId", StatusCodes.Status404NotFound);

        // SUBSET=Long(30,31)&SUBSET=Lat(39,40): a trim takes low and high, a slice one value.
        double? minX = null, maxX = null, minY = null, maxY = null;
        // SUBSET may repeat; a later subset on the same axis replaces the earlier one.
        foreach (var subset in q["SUBSET"])
        {
            // Groups are the axis label, the low value and an optional high value. "Long(30,31)"
            // gives "Long", "30", "31"; "Lat(39.5)" is a slice, so high stays equal to low.
            var m = Regex.Match(subset ?? "", @"^\s*([A-Za-z]+)\s*\(\s*([^,\)]+)\s*(?:,\s*([^\)]+))?\)\s*$");
            if (!m.Success || !TryNum(m.Groups[2].Value, out var low))
                return WcsException("InvalidSubsetting", $"SUBSET '{subset}' is not Axis(low,high).", "subset");
            var high = low;
            if (m.Groups[3].Success && !TryNum(m.Groups[3].Value, out high))
                return WcsException("InvalidSubsetting", $"SUBSET '{subset}' is not Axis(low,high).", "subset");
            // Equal low and high is allowed, which is how a slice passes this check.
            if (high < low) return WcsException("InvalidSubsetting", $"SUBSET '{subset}': low is greater than high.", "subset");
            switch (AxisOf(m.Groups[1].Value))
            {
                case 'x': (minX, maxX) = (low, high); break;
                case 'y': (minY, maxY) = (low, high); break;
                default: return WcsException("InvalidAxisLabel", $"Unknown axis '{m.Groups[1].Value}'.", "subset");
            }
        }

        // The extent also fills any axis the request left open and is the image area when no
        // subset is given.
        var extent = await Wgs84ExtentAsync(factory, r);
        BoundingBox? window = null;
        if (minX is not null || minY is not null)
        {
            var subsettingEpsg = Epsg(q["SUBSETTINGCRS"].ToString());
            // Without SUBSETTINGCRS, or with 4326, the numbers are used as WGS 84 directly; any
            // other code transforms both corners. Either way the window ends up in EPSG 4326.
            var (x0, y0, x1, y1) = subsettingEpsg is null or 4326
                ? (minX ?? extent.MinX, minY ?? extent.MinY, maxX ?? extent.MaxX, maxY ?? extent.MaxY)
                : ToWgs84(subsettingEpsg.Value, minX, minY, maxX, maxY, extent);
            window = new BoundingBox(x0, y0, x1, y1, 4326);
        }

        // The output size: SCALESIZE per axis, else SCALEFACTOR times the native size of the window.
        int? width = null, height = null;
        // Matches entries such as "Long(800),Lat(600)"; a label that maps to neither axis is
        // skipped without an error.
        foreach (Match m in Regex.Matches(q["SCALESIZE"].ToString(), @"([A-Za-z]+)\s*\(\s*(\d+)\s*\)"))
        {
            var n = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            if (AxisOf(m.Groups[1].Value) == 'x') width = n; else if (AxisOf(m.Groups[1].Value) == 'y') height = n;
        }
        var format = q["FORMAT"].ToString();
        // FORMAT is matched by substring, so "image/png" and "png" both pick the renderer.
        var png = format.Contains("png", StringComparison.OrdinalIgnoreCase);
        var factorText = q["SCALEFACTOR"].ToString();
        // A missing side is computed only for PNG, whose renderer needs a concrete size, or when
        // SCALEFACTOR is given; otherwise a TIFF request passes null sizes on to the store.
        if ((width is null || height is null) && (png || factorText.Length > 0))
        {
            var info = await WithRasterAsync(factory, r, s => s.DescribeCoverage(r.Layer));
            // A missing, unparsable or non-positive factor means 1.
            var factor = factorText.Length > 0 && TryNum(factorText, out var f) && f > 0 ? f : 1.0;
            var w = window ?? extent;
            // Native size × factor × the window's share of the extent. Example: native width 1000,
            // factor 0.5, window 2 wide in a 10-wide extent: 1000 × 0.5 × 0.2 = 100 pixels. A
            // store without a description counts as 512 pixels.
            width ??= Math.Max(1, (int)Math.Round((info?.Width ?? 512) * factor * Fraction(w.Width, extent.Width)));
            height ??= Math.Max(1, (int)Math.Round((info?.Height ?? 512) * factor * Fraction(w.Height, extent.Height)));
        }

        var fileName = r.Workspace.Id + Separator + r.Layer.Id;
        if (png)
        {
            // The block above has set both sides whenever png is true, so both values are present
            // here.
            var image = await renderer.RenderAsync(new RenderRequest(r.Workspace.Id, r.Layer.Id, window ?? extent, width!.Value, height!.Value), ct);
            return Results.File(image.Content, image.ContentType, fileName + ".png");
        }
        // An empty FORMAT means GeoTIFF; anything naming neither png nor tiff is refused.
        if (format.Length > 0 && !format.Contains("tiff", StringComparison.OrdinalIgnoreCase))
            return WcsException("InvalidParameterValue", $"FORMAT '{format}' is not supported. Use image/tiff or image/png.", "format");

        // OUTPUTCRS is parsed like SUBSETTINGCRS; a null window asks for the whole coverage.
        var request = new CoverageRequest(window, width, height, Epsg(q["OUTPUTCRS"].ToString()));
        var bytes = await WithRasterAsync(factory, r, s => s.ReadCoverage(r.Layer, request));
        // Null means the store is not raster or the store could not answer this request.
        return bytes is null
            ? WcsException("NoApplicableCode", $"Coverage '{coverageId}' could not be read for this request.", "coverageId")
            : Results.File(bytes, "image/tiff", fileName + ".tif");
    }

    // Runs one call on the layer's raster store, disposing it afterwards; null when the store is not a raster.
    private static async Task<T?> WithRasterAsync<T>(IDataStoreFactory factory, ResolvedLayer r, Func<IRasterDataStore, T?> read) where T : class
    {
        var store = factory.Open(r.DataStore);
        // The finally disposes the store even when the read throws.
        try { return store is IRasterDataStore raster ? read(raster) : null; }
        finally { await store.DisposeAsync(); }
    }

    private static async Task<BoundingBox> Wgs84ExtentAsync(IDataStoreFactory factory, ResolvedLayer r)
    {
        // The catalogue extent wins; otherwise the raster store's own WGS 84 extent, else the
        // world box.
        if (r.Layer.Extent is { IsValid: true } known) return known;
        var store = factory.Open(r.DataStore);
        try { return (store as IRasterDataStore)?.GetWgs84Extent(r.Layer) ?? BoundingBox.World; }
        finally { await store.DisposeAsync(); }
    }

    private static (double, double, double, double) ToWgs84(int epsg, double? minX, double? minY, double? maxX, double? maxY, BoundingBox extent)
    {
        var src = CrsRegistry.WktForEpsg(epsg);
        // An open side is transformed as NaN, but that result is discarded below in favour of the
        // extent.
        CoordinateTransformer.TryTransformPoint(minX ?? double.NaN, minY ?? double.NaN, src, CoordinateTransformer.Wgs84Wkt, out var x0, out var y0);
        CoordinateTransformer.TryTransformPoint(maxX ?? double.NaN, maxY ?? double.NaN, src, CoordinateTransformer.Wgs84Wkt, out var x1, out var y1);
        // An axis the request left open keeps the coverage's own range.
        return (minX is null ? extent.MinX : x0, minY is null ? extent.MinY : y0, maxX is null ? extent.MaxX : x1, maxY is null ? extent.MaxY : y1);
    }

    /// <summary>
    /// Any label not listed here maps to '?', which SUBSET rejects and SCALESIZE skips.
    /// </summary>
    private static char AxisOf(string label) => label.ToLowerInvariant() switch
    {
        "long" or "lon" or "x" or "e" or "easting" => 'x',
        "lat" or "y" or "n" or "northing" => 'y',
        _ => '?'
    };

    private static int? Epsg(string crs)
    {
        if (string.IsNullOrWhiteSpace(crs)) return null;
        // The last ':' or '/' part that is an integer above 1000 is taken: "EPSG:4326" gives 4326
        // and ".../def/crs/EPSG/0/3857" gives 3857; text with no such part gives null.
        var token = crs.Split(':', '/').LastOrDefault(p => int.TryParse(p, out var c) && c > 1000);
        return token is null ? null : int.Parse(token, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Capped at 1, so a window wider than the coverage never enlarges the image; an empty or
    /// invalid whole counts as 1.
    /// </summary>
    private static double Fraction(double part, double whole) => whole > 0 ? Math.Min(1, part / whole) : 1;

    /// <summary>
    /// Puts the smaller value first, since a step can be negative and make the far edge the lower
    /// one.
    /// </summary>
    private static (double, double) Order(double a, double b) => a <= b ? (a, b) : (b, a);

    /// <summary>
    /// Surrounding spaces and double quotes are stripped, and the invariant culture means "30.5"
    /// parses while "30,5" does not.
    /// </summary>
    private static bool TryNum(string s, out double v) => double.TryParse(s.Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// The "R" format writes each double so that it parses back to the same value, with '.' as the
    /// decimal point.
    /// </summary>
    private static string Inv(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null input becomes an empty string, so callers can pass missing titles and names.
    /// </summary>
    private static string Escape(string s) => System.Security.SecurityElement.Escape(s ?? "") ?? "";

    /// <summary>
    /// Defaults to status 400; the locator attribute is written only when one is given, and only
    /// the message text is escaped.
    /// </summary>
    private static IResult WcsException(string code, string message, string? locator = null, int status = StatusCodes.Status400BadRequest) =>
        Results.Content(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<ows:ExceptionReport xmlns:ows=\"http://www.opengis.net/ows/2.0\" version=\"2.0.1\">" +
            $"<ows:Exception exceptionCode=\"{code}\"{(locator is null ? "" : $" locator=\"{locator}\"")}><ows:ExceptionText>{Escape(message)}</ows:ExceptionText></ows:Exception>" +
            "</ows:ExceptionReport>", "application/xml", statusCode: status);
}
