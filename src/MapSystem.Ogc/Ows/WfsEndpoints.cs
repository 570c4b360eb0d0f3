/*
 * Serves an OGC WFS 2.0 endpoint over a catalog of layers. MapWfs registers GET and POST routes,
 * each either unscoped or scoped to one workspace, and all of them lead into the same
 * per-operation handlers. GET requests are dispatched on the KVP REQUEST parameter. POST bodies
 * are parsed as XML: Transaction documents are handed off whole, and every other request is first
 * translated into the query-collection shape the KVP handlers read. GetFeature resolves the layer,
 * merges CQL, FES, resource-id, BBOX and dimension filters, then reads the store either one page
 * at a time or into memory under a fixed scan budget, before it pages, reprojects and writes GML,
 * GeoJSON, CSV or KML. Errors come back as OWS ExceptionReport XML, and attribute schemas
 * discovered from stores are cached for the whole process.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Security;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Projection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.Options;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// WFS 2.0 service endpoints (KVP and XML POST requests).
/// </summary>
public static class WfsEndpoints
{
    /// <summary>
    /// Upper clamp for a client COUNT. Parsed values are clamped to 1..10,000,000, so COUNT=0
    /// becomes 1, while a missing or non-numeric COUNT falls back to 1000, the CountDefault
    /// advertised in the capabilities.
    /// </summary>
    private const int MaxFeatureLimit = 10000000;

    // Filters, sorting, hit counts and paging over sources without native paging are
    // evaluated in memory. At most this many features are read for such requests;
    // beyond that the request is refused or reports numberMatched="unknown".
    private const int InMemoryScanBudget = 250_000;

    // Attribute fields discovered from the data source, per layer version.
    private static readonly ConcurrentDictionary<string, IReadOnlyList<AttributeField>> DiscoveredFields = new();
    /// <summary>
    /// Shared xsd:import of the WFS schema. It is written both into single-workspace schemas and
    /// into the multi-workspace wrapper built by DescribeFeatureTypeAsync, and being internal it is
    /// visible across the assembly.
    /// </summary>
    internal const string WfsSchemaImport =
        "  <xsd:import namespace=\"http://www.opengis.net/wfs/2.0\" schemaLocation=\"http://schemas.opengis.net/wfs/2.0/wfs.xsd\"/>";

    /// <summary>
    /// Registers four routes: GET and POST at the path itself, and GET and POST at the same path
    /// behind a /{workspaceId} segment. It returns the builder so registrations can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapWfs(this IEndpointRouteBuilder app, string path = "/wfs")
    {
        // An unscoped request passes a null scope, so capabilities and a DescribeFeatureType
        // without TYPENAMES cover the WFS layers of every workspace.
        app.MapGet(path, (HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, CancellationToken ct)
            => HandleAsync(ctx, catalog, factory, null, ct));

        // Workspace-scoped endpoints: the service is limited to the layers of that workspace.
        app.MapGet("/{workspaceId}" + path, (HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, string workspaceId, CancellationToken ct) =>
            catalog.GetWorkspace(workspaceId) is null
                ? Task.FromResult<IResult>(Results.NotFound())
                : HandleAsync(ctx, catalog, factory, workspaceId, ct));

        // Only the POST routes receive IUserService, and in this class it is passed on only to the
        // Transaction handler.
        app.MapPost(path, (HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, IUserService users, CancellationToken ct)
            => HandlePostAsync(ctx, catalog, factory, users, null, ct));
        // As on the GET route, an unknown workspace gets a bare 404 before the request body is
        // read.
        app.MapPost("/{workspaceId}" + path, (HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, IUserService users, string workspaceId, CancellationToken ct)
            => catalog.GetWorkspace(workspaceId) is null
                ? Task.FromResult<IResult>(Results.NotFound())
                : HandlePostAsync(ctx, catalog, factory, users, workspaceId, ct));
        return app;
    }

    /// <summary>
    /// Reads the whole body as text, parses it as XML and routes on the root element name.
    /// Transactions go to WfsTransaction together with the original HttpContext, which is why the
    /// body stream is rewound after reading. Every other request is translated by
    /// WfsXmlPost.ToQuery into the same query collection the KVP handlers consume, so GET and POST
    /// share one implementation per operation.
    /// </summary>
    private static async Task<IResult> HandlePostAsync(HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, IUserService users, string? scope, CancellationToken ct)
    {
        // Buffering makes the request body seekable, so it can be read here and then read again
        // from the start by the transaction handler.
        ctx.Request.EnableBuffering();
        string raw;
        // detectEncodingFromByteOrderMarks is true, so a byte-order mark overrides the UTF-8
        // default, and leaveOpen keeps the buffered body usable after the reader is disposed.
        using (var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8, true, -1, leaveOpen: true))
        {
            raw = await reader.ReadToEndAsync(ct);
        }
        // Rewinds the body to position 0 so a later reader of ctx.Request.Body sees the full
        // document again.
        ctx.Request.Body.Position = 0;

        System.Xml.Linq.XDocument doc;
        // An empty body fails here as well as malformed XML, because parsing an empty string
        // throws XmlException; both give InvalidRequest with the parser's message.
        try { doc = System.Xml.Linq.XDocument.Parse(raw); }
        catch (System.Xml.XmlException ex)
        {
            return WfsException("InvalidRequest", "Request body is not well-formed XML: " + ex.Message);
        }

        var root = WfsXmlPost.RootName(doc);
        // The root name is matched case-insensitively. The transaction handler does not receive
        // the parsed document; it gets the request itself, with its rewound body.
        if (string.Equals(root, "Transaction", StringComparison.OrdinalIgnoreCase))
            return await WfsTransaction.HandleAsync(ctx, catalog, factory, users, scope, ct);

        // On failure ToQuery returns null and fills error with a code, message and locator, which
        // are passed straight into the exception report.
        var query = WfsXmlPost.ToQuery(doc, out var error);
        if (query is null)
            return WfsException(error!.Value.Code, error.Value.Message, error.Value.Locator);

        // root may be null. The null-conditional call keeps ToLowerInvariant from throwing, and a
        // null root falls to the default arm. GetCapabilities does not use the translated query;
        // BuildCapabilities reads the request's own query string for LANGUAGE.
        return (root?.ToLowerInvariant()) switch
        {
            "getcapabilities" => Results.Content(BuildCapabilities(ctx, catalog, scope), "application/xml"),
            "describefeaturetype" => await DescribeFeatureTypeAsync(ctx, catalog, factory, query, scope, ct),
            "getfeature" => await GetFeatureAsync(ctx, catalog, factory, query, scope, ct),
            "getpropertyvalue" => await GetPropertyValueAsync(catalog, factory, query, scope, ct),
            "liststoredqueries" => Results.Content(WfsStoredQueries.ListResponse(), "text/xml"),
            "describestoredqueries" => Results.Content(WfsStoredQueries.DescribeResponse(), "text/xml"),
            _ => WfsException("OperationNotSupported", $"Unsupported WFS request element '{root}'.", root)
        };
    }

    /// <summary>
    /// KVP dispatcher. SERVICE must be present and equal WFS in any case before REQUEST is looked
    /// at. REQUEST is compared lower-cased, so GetFeature, GETFEATURE and getfeature are
    /// equivalent. ASP.NET Core matches query keys case-insensitively, so service=wfs works as well
    /// as SERVICE=WFS.
    /// </summary>
    private static async Task<IResult> HandleAsync(HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, string? scope, CancellationToken ct)
    {
        var q = ctx.Request.Query;
        // ToString of an absent StringValues is an empty string, so a missing REQUEST becomes ""
        // and falls through to the default arm, which reports InvalidParameterValue without a
        // locator.
        var request = (q["REQUEST"].ToString() ?? "").ToLowerInvariant();
        // An absent or blank SERVICE is MissingParameterValue, and any value other than WFS is
        // InvalidParameterValue; both carry the locator service.
        if (string.IsNullOrWhiteSpace(q["SERVICE"].ToString()))
            return WfsException("MissingParameterValue", "The SERVICE parameter is required.", "service");
        if (!string.Equals(q["SERVICE"].ToString(), "WFS", StringComparison.OrdinalIgnoreCase))
            return WfsException("InvalidParameterValue", $"Unsupported service '{q["SERVICE"]}'.", "service");

        return request switch
        {
            "getcapabilities" => Results.Content(BuildCapabilities(ctx, catalog, scope), "application/xml"),
            "describefeaturetype" => await DescribeFeatureTypeAsync(ctx, catalog, factory, q, scope, ct),
            "getfeature" => await GetFeatureAsync(ctx, catalog, factory, q, scope, ct),
            "getpropertyvalue" => await GetPropertyValueAsync(catalog, factory, q, scope, ct),
            "liststoredqueries" => Results.Content(WfsStoredQueries.ListResponse(), "text/xml"),
            "describestoredqueries" => Results.Content(WfsStoredQueries.DescribeResponse(), "text/xml"),
            _ => WfsException("InvalidParameterValue", "Unsupported WFS REQUEST.")
        };
    }

    /// <summary>
    /// Looks up one feature by scanning. It streams the layer in WGS84, compares each record's
    /// GmlWriter.FeatureId with the requested id using ordinal comparison, and stops at the first
    /// match, so the cost grows with the feature's position in the store order.
    /// </summary>
    private static async Task<IResult> GetFeatureByIdAsync(HttpContext ctx, IDataStoreFactory factory, ResolvedLayer resolved, string featureId, CancellationToken ct)
    {
        var store = factory.Open(resolved.DataStore);
        // The limit of 250,001 is one more than InMemoryScanBudget, so a scanned count above
        // 250,000 shows that the store still had unread records when the scan ended.
        var fq = new FeatureQuery { OutputSrid = 4326, Limit = 250_001 };

        FeatureRecord? hit = null;
        int scanned = 0;
        await foreach (var record in store.QueryAsync(resolved.Layer, fq, ct))
        {
            scanned++;
            if (string.Equals(GmlWriter.FeatureId(resolved.Layer.Id, record), featureId, StringComparison.Ordinal))
            {
                hit = record;
                break;
            }
        }

        // A match is returned wherever it was found. Only a miss after more than 250,000 records
        // is refused with 403, because the id may sit among the unread records. A miss after
        // 250,001 scanned records gives 403, and a miss after 900 gives 404.
        if (hit is null && scanned > InMemoryScanBudget)
            return WfsException("OperationProcessingFailed",
                $"Could not look up '{featureId}': the layer exceeds the {InMemoryScanBudget:N0} feature scan budget " +
                $"and its source cannot resolve identifiers directly.", "id", 403);

        // The single feature is written in EPSG:4326, with a schemaLocation that points at this
        // endpoint's DescribeFeatureType for the layer.
        return hit is null
            ? WfsException("InvalidParameterValue", $"No feature with identifier '{featureId}'.", "id", 404)
            : Results.Content(GmlWriter.WriteSingleFeature(
                resolved.Workspace.Id, resolved.Layer.Id, hit, 4326,
                SchemaLocation(ctx, resolved)),
                "application/gml+xml; version=3.2");
    }

    private static int ParseEpsg(string? crs)
    {
        if (string.IsNullOrWhiteSpace(crs)) return 4326;
        // Google's 900913 is the de-facto alias for Web Mercator (core only knows 3857).
        if (crs.Contains("900913") || crs.Contains("102100")) return 3857;
        if (crs.Contains("CRS:84", StringComparison.OrdinalIgnoreCase) || crs.Contains("CRS84", StringComparison.OrdinalIgnoreCase))
            return 4326;

        var colon = crs.LastIndexOf(':');
        // A number of 1000 or less after the last colon is not taken, and the digit scan below
        // runs instead.
        if (colon >= 0 && int.TryParse(crs[(colon + 1)..], out var ogc) && ogc > 1000)
            return ogc;

        // Joins every digit in the token into one number. If the joined string does not parse, for
        // example because it is too long for an int, or if the number is 1000 or less, the result
        // is 4326.
        var digits = new string(crs.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var epsg) && epsg > 1000 ? epsg : 4326;
    }

    /// <summary>
    /// Handles GetFeature in stages: the stored-query shortcut, type-name resolution, filter
    /// assembly and validation, the store read, in-memory filtering, sorting and paging, optional
    /// reprojection, then output writing. The central choice is inMemory. When the request needs
    /// filtering, sorting, id selection, hits, or an offset the store can't apply, up to the scan
    /// budget is read and processed here. Otherwise the store is asked for one page plus one
    /// record.
    /// </summary>
    private static async Task<IResult> GetFeatureAsync(HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, IQueryCollection q, string? scope, CancellationToken ct)
    {
        // GetFeatureById is the only stored query accepted. It skips TYPENAMES and finds the
        // owning layer from the id alone.
        var storedQueryId = q["STOREDQUERY_ID"].ToString();
        if (!string.IsNullOrWhiteSpace(storedQueryId))
        {
            if (!string.Equals(storedQueryId, "urn:ogc:def:query:OGC-WFS::GetFeatureById", StringComparison.OrdinalIgnoreCase))
                return WfsException("InvalidParameterValue", "Stored query '" + storedQueryId + "' is not offered by this server.", "STOREDQUERY_ID");

            var featureId = q["ID"].ToString();
            if (string.IsNullOrWhiteSpace(featureId))
                return WfsException("MissingParameterValue", "GetFeatureById requires the 'id' parameter.", "id");

            // A null owner is answered as an unknown identifier with status 404, before any data
            // store is opened.
            var owner = WfsStoredQueries.ResolveByFeatureId(catalog, scope, featureId);
            if (owner is null)
                return WfsException("InvalidParameterValue", "No feature with identifier '" + featureId + "'.", "id", 404);

            return await GetFeatureByIdAsync(ctx, factory, owner, featureId, ct);
        }

        // TYPENAMES takes precedence, and TYPENAME is read only when TYPENAMES is absent or empty.
        var typeNames = q["TYPENAMES"].ToString();
        if (string.IsNullOrEmpty(typeNames))
            typeNames = q["TYPENAME"].ToString();

        // RESOURCEID can stand in for a missing TYPENAMES, in which case the first listed id
        // decides the layer. The split trims entries and drops empty ones, so "a, ,b" gives a and
        // b.
        var resourceIds = q["RESOURCEID"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (string.IsNullOrWhiteSpace(typeNames) && resourceIds.Length != 0)
        {
            var byId = WfsStoredQueries.ResolveByFeatureId(catalog, scope, resourceIds[0]);
            if (byId is null)
                return WfsException("InvalidParameterValue", "No feature type matches resource identifier '" + resourceIds[0] + "'.", "RESOURCEID");
            // Rebuilds a type name from the owning layer, so the resolution below treats it like
            // an explicit TYPENAMES.
            typeNames = OgcShared.CollectionId(byId.Workspace.Id, byId.Layer.Id);
        }

        // NAMESPACES can rebind the prefix in the type name before the name is split into
        // workspace and layer, and scope is then applied to the result.
        typeNames = WfsNamespaces.ResolveKvpTypeName(typeNames, q["NAMESPACES"].ToString());
        var parts = OgcShared.ResolveScopedLayer(typeNames, scope);
        if (parts is null)
            return WfsException("InvalidParameterValue", "TYPENAMES must be 'workspace:layer'.");

        // A layer that can't be served over WFS, or whose workspace has WFS disabled, gets a plain
        // 404 rather than an exception report.
        var resolved = catalog.ResolveServable(parts.Value.Item1, parts.Value.Item2, ServiceProtocols.Wfs);
        if (resolved is null || !resolved.Workspace.IsServiceEnabled(ServiceProtocols.Wfs))
            return Results.NotFound();

        var fq = new FeatureQuery { OutputSrid = 4326 };
        // A COUNT that fails to parse becomes 1000. A STARTINDEX that fails to parse stays 0, and
        // a negative one is treated as 0 wherever Math.Max(0, startIndex) is applied below.
        var count = int.TryParse((string?)q["COUNT"], out var requested) ? Math.Clamp(requested, 1, MaxFeatureLimit) : 1000;
        int.TryParse((string?)q["STARTINDEX"], out var startIndex);
        var sortBy = q["SORTBY"].ToString();
        var cql = q["CQL_FILTER"].ToString();
        // Read again as raw text, apart from resourceIds above, because FES ResourceId entries may
        // be appended to it.
        var resourceIdList = q["RESOURCEID"].ToString();
        string? filterBbox = null;

        // A KVP FILTER holding FES 2.0 XML is translated into the same three channels the KVP
        // parameters use: CQL text, a bbox string and resource ids.
        var fesXml = q["FILTER"].ToString();
        if (!string.IsNullOrWhiteSpace(fesXml))
        {
            System.Xml.Linq.XElement filterElement;
            try { filterElement = System.Xml.Linq.XElement.Parse(fesXml); }
            catch (System.Xml.XmlException ex)
            {
                return WfsException("InvalidParameterValue", "FILTER is not well-formed XML: " + ex.Message, "FILTER");
            }

            var translated = FesFilter.Translate(filterElement, out var fesError);
            if (translated is null)
                return WfsException(fesError!.Value.Item1, fesError.Value.Item2, fesError.Value.Item3);

            if (!string.IsNullOrEmpty(translated.Cql))
                cql = string.IsNullOrWhiteSpace(cql) ? translated.Cql : $"({cql}) AND ({translated.Cql})";
            if (!string.IsNullOrEmpty(translated.Bbox))
                filterBbox = translated.Bbox;
            // FES ids are appended to the KVP ids, and duplicates collapse when the list becomes a
            // set below.
            if (translated.ResourceIds.Count > 0)
                resourceIdList = string.IsNullOrWhiteSpace(resourceIdList)
                    ? string.Join(",", translated.ResourceIds)
                    : resourceIdList + "," + string.Join(",", translated.ResourceIds);
        }

        // All filter text is parsed once here, and a null result for non-blank text counts as a
        // parse failure.
        var cqlFilter = string.IsNullOrWhiteSpace(cql) ? null : StyleFilter.Parse(cql);
        if (!string.IsNullOrWhiteSpace(cql) && cqlFilter is null)
            return WfsError("InvalidParameterValue", "CQL_FILTER could not be parsed.", "CQL_FILTER");

        // An ordinal set, so resource ids are matched case-sensitively against GmlWriter.FeatureId
        // values.
        var idSet = resourceIdList.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.Ordinal);
        // Checks each id against the layer that claims it. An id owned by another layer is an
        // error. An id that no layer claims passes this check and later simply matches no record.
        // When the request is unscoped, the lookup uses the resolved layer's workspace.
        foreach (var rid in idSet)
        {
            var owner = WfsStoredQueries.ResolveByFeatureId(catalog, scope ?? resolved.Workspace.Id, rid);
            if (owner is not null && !string.Equals(owner.Layer.Id, resolved.Layer.Id, StringComparison.Ordinal))
                return WfsException("InvalidParameterValue",
                    $"Resource identifier '{rid}' belongs to feature type '{owner.Layer.Id}', not '{resolved.Layer.Id}'.", "RESOURCEID");
        }

        // Only filters that name properties are checked, and the check runs before the store is
        // queried. Known names are the effective attribute fields, geometry and the standard GML
        // properties, compared case-insensitively, and the first unknown name is reported.
        if (cqlFilter is not null && cqlFilter.Fields.Count > 0)
        {
            var fields = await EffectiveFieldsAsync(factory, resolved, ct);
            var known = fields.Select(f => f.Name).Append("geometry").Concat(FesFilter.GmlStandardProperties)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var unknown = cqlFilter.Fields.FirstOrDefault(f => !known.Contains(f));
            if (unknown is not null)
                return WfsException("InvalidParameterValue",
                    $"The filter references '{unknown}', which is not a property of '{resolved.Layer.Id}'.", "FILTER");
        }

        // resultType=hits asks only for a count. It forces the in-memory path, because
        // numberMatched needs every matching record to have been read.
        var hits = string.Equals(q["RESULTTYPE"].ToString(), "hits", StringComparison.OrdinalIgnoreCase);
        // srsName is checked only when given. A code other than 4326 that has no WKT in
        // CrsRegistry is refused, since output geometries could not be reprojected into it.
        var outSrid = ParseEpsg(q["SRSNAME"].ToString());
        if (!string.IsNullOrWhiteSpace(q["SRSNAME"].ToString()) && outSrid != 4326 && CrsRegistry.WktForEpsg(outSrid) is null)
            return WfsException("InvalidParameterValue", $"Unsupported srsName '{q["SRSNAME"]}'.", "srsName");

        fq.IgnoreMaxFeatures = true;
        fq.Sequential = true;
        // Whether the store applies Offset natively decides if a positive STARTINDEX on its own
        // forces the in-memory path.
        var nativePaging = factory.Open(resolved.DataStore).Capabilities.NativePaging;
        // The in-memory path is taken when a filter, sort or id set is present, when hits is
        // requested, or when a positive STARTINDEX must be applied by skipping records here.
        // COUNT=100&STARTINDEX=200 on a store with native paging reads 101 records at offset 200.
        // The same request on a store without native paging reads up to 250,001 records and skips
        // 200 of them here.
        var inMemory = (cqlFilter is not null || !string.IsNullOrWhiteSpace(sortBy) || idSet.Count > 0)
            || hits || (!nativePaging && startIndex > 0);
        if (inMemory)
        {
            // One record over the budget is requested, so that going past the budget can be
            // detected once the read is done.
            fq.Limit = InMemoryScanBudget + 1;
        }
        else
        {
            // count + 1 lets the extra record show whether a next page exists without a separate
            // count query. COUNT=10 asks for 11 records, and receiving 11 sets hasMore.
            fq.Limit = count + 1;
            fq.Offset = Math.Max(0, startIndex);
        }

        // BBOX is minx,miny,maxx,maxy with an optional fifth CRS element. With fewer than four
        // parseable numbers no box is set and the query runs without a spatial filter.
        var bbox = filterBbox ?? q["BBOX"].ToString();
        if (!string.IsNullOrWhiteSpace(bbox))
        {
            var p = bbox.Split(',');
            if (p.Length >= 4
                && double.TryParse(p[0], CultureInfo.InvariantCulture, out var minX)
                && double.TryParse(p[1], CultureInfo.InvariantCulture, out var minY)
                && double.TryParse(p[2], CultureInfo.InvariantCulture, out var maxX)
                && double.TryParse(p[3], CultureInfo.InvariantCulture, out var maxY))
            {
                // Without a fifth element the box is read as 4326 in lon/lat order. With one, the
                // token decides both the CRS and, through UsesLatLonAxis, whether the first two
                // numbers are latitude and longitude.
                var bboxCrs = p.Length >= 5 ? p[4] : "";
                var bboxSrid = p.Length >= 5 ? ParseEpsg(bboxCrs) : 4326;
                // Swaps the pairs into lon/lat. For BBOX=10,20,11,21,urn:ogc:def:crs:EPSG::4326
                // the box becomes minX=20, minY=10, maxX=21, maxY=11.
                if (UsesLatLonAxis(bboxCrs, bboxSrid))
                {
                    (minX, minY) = (minY, minX);
                    (maxX, maxY) = (maxY, maxX);
                }
                // A box in another CRS is converted corner by corner to WGS84, because the store
                // query always carries a 4326 box.
                if (bboxSrid != 4326)
                {
                    var sourceWkt = CrsRegistry.WktForEpsg(bboxSrid);
                    if (sourceWkt is not null)
                    {
                        CoordinateTransformer.TryTransformPoint(minX, minY, sourceWkt, CoordinateTransformer.Wgs84Wkt, out minX, out minY);
                        CoordinateTransformer.TryTransformPoint(maxX, maxY, sourceWkt, CoordinateTransformer.Wgs84Wkt, out maxX, out maxY);
                    }
                }
                fq.Bbox = new BoundingBox(minX, minY, maxX, maxY, 4326);
            }
        }

        // TIME and ELEVATION become an attribute filter built from the layer, combined with any
        // filter already on the query.
        fq.AttributeFilter = OgcShared.CombineFilters(fq.AttributeFilter,
            OgcShared.DimensionFilter(resolved.Layer, q["TIME"].ToString(), q["ELEVATION"].ToString()));

        var store = factory.Open(resolved.DataStore);
        var records = new List<FeatureRecord>();
        var scanned = 0;
        // Store failures other than cancellation become a NoApplicableCode report carrying the
        // exception message. Cancellation propagates, so an aborted request is not turned into an
        // error document.
        try
        {
            await foreach (var record in store.QueryAsync(resolved.Layer, fq, ct))
            {
                scanned++;
                // Records without geometry are skipped here. They never reach any output format,
                // and they are not counted in numberMatched. The surplus record of a native page
                // is left to the next page, which starts at it.
                if (record.Geometry is not null && (inMemory || !nativePaging || scanned <= count))
                    records.Add(record);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return WfsError("NoApplicableCode", "The data source could not be queried: " + ex.Message, null);
        }

        // When hits goes over the budget the total can't be known, so the response reports
        // numberMatched="unknown" instead of refusing the request.
        if (hits && scanned > InMemoryScanBudget)
            return HitsResponse(ctx, q, resolved, "unknown", startIndex, count, true);
        // Refused only after the read, since the budget can only be judged from what the store
        // returned. Geometry-less records were read from the store, so they count toward it.
        if (inMemory && scanned > InMemoryScanBudget)
            return WfsException("OperationProcessingFailed",
                $"The filter/sort had to be evaluated over more than {InMemoryScanBudget:N0} features. " +
                "Narrow the request with BBOX, or page through it with COUNT/STARTINDEX without a filter.", "FILTER", 403);

        // The CQL filter is evaluated here on attribute values. The store received only the bbox
        // and the dimension filter.
        if (cqlFilter is not null)
            records.RemoveAll(r => !cqlFilter.Matches(r.Attributes));
        // Resource-id selection compares each record's generated GML id with the set, ordinal and
        // case-sensitive.
        if (idSet.Count > 0)
            records.RemoveAll(r => !idSet.Contains(GmlWriter.FeatureId(resolved.Layer.Id, r)));

        // SORTBY is a comma list of keys, each written as field, field ASC, field DESC, -field or
        // +field. The first key uses OrderBy and later keys use ThenBy, so "pop DESC,name" sorts
        // by pop descending and then by name ascending. A record without the attribute sorts as
        // null, ahead of every value.
        if (!string.IsNullOrWhiteSpace(sortBy))
        {
            IOrderedEnumerable<FeatureRecord>? ordered = null;
            foreach (var key in sortBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Only a DESC suffix or a leading minus marks a key as descending, so "name ASC"
                // and "+name" both sort ascending.
                var descending = key.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase) || key.StartsWith('-');
                var field = key.TrimStart('+', '-').Split(' ')[0];
                // The LINQ ordering is lazy, but C# foreach gives each pass its own loop
                // variables, so every key's selector keeps its own field name.
                Func<FeatureRecord, object?> selector = r => r.Attributes.TryGetValue(field, out var value) ? value : null;
                ordered = ordered is null
                    ? descending
                        ? records.OrderByDescending(selector, AttrComparer.Instance)
                        : records.OrderBy(selector, AttrComparer.Instance)
                    : descending
                        ? ordered.ThenByDescending(selector, AttrComparer.Instance)
                        : ordered.ThenBy(selector, AttrComparer.Instance);
            }
            // Materialises the ordering once. LINQ's OrderBy is stable, so records with equal keys
            // keep the order the store returned them in.
            if (ordered is not null)
                records = ordered.ToList();
        }

        bool hasMore;
        string matched;
        // On the in-memory path the filtered total is known exactly. numberMatched is therefore a
        // real count, and hasMore compares the end of the requested page with it. With a total of
        // 25, STARTINDEX=20 and COUNT=10, the test 30 < 25 is false, so no next link is made and
        // records 20 to 24 are returned.
        if (inMemory)
        {
            var total = records.Count;
            hasMore = Math.Max(0, startIndex) + count < total;
            matched = total.ToString(CultureInfo.InvariantCulture);
            // Hits returns before paging. Its hasMore is true when STARTINDEX lies before the end
            // of the total.
            if (hits)
                return HitsResponse(ctx, q, resolved, matched, startIndex, count, Math.Max(0, startIndex) < total);
            records = records.Skip(Math.Max(0, startIndex)).Take(count).ToList();
        }
        else
        {
            // The store was asked for count+1 records, so reading more than count means a next
            // page may exist, also when records without geometry were dropped.
            hasMore = scanned > count;
            // Drops the surplus record. Only records with geometry were collected, so the list can
            // hold fewer than count records even when hasMore is true.
            if (records.Count > count)
                records.RemoveRange(count, records.Count - count);
            // The native path can't know the total while another page exists, so numberMatched is
            // "unknown". On the last page it is the offset plus the number of records returned, so
            // STARTINDEX=40 with 7 records gives 47.
            matched = hasMore
                ? "unknown"
                : (Math.Max(0, startIndex) + records.Count).ToString(CultureInfo.InvariantCulture);
        }

        // Each record is copied before its geometry is transformed: the geometry through Copy and
        // the attributes key by key into the new record. The records from the store are therefore
        // not transformed in place.
        if (outSrid != 4326)
        {
            var targetWkt = CrsRegistry.WktForEpsg(outSrid);
            if (targetWkt is not null)
            {
                for (var i = 0; i < records.Count; i++)
                {
                    var source = records[i];
                    var copy = new FeatureRecord { Id = source.Id, Geometry = source.Geometry?.Copy() };
                    foreach (var kv in source.Attributes)
                        copy.Attributes[kv.Key] = kv.Value;
                    if (copy.Geometry is not null)
                        CoordinateTransformer.TransformInPlace(copy.Geometry, CoordinateTransformer.Wgs84Wkt, targetWkt);
                    records[i] = copy;
                }
            }
        }

        // The format is chosen by substring, checked in the order kml, csv, json. Anything else,
        // including an empty OUTPUTFORMAT, gives GML 3.2. application/geo+json and
        // application/json both match json.
        var outputFormat = q["OUTPUTFORMAT"].ToString();
        if (outputFormat.Contains("kml", StringComparison.OrdinalIgnoreCase))
            return Results.Content(KmlWriter.Write(resolved.Layer.Id, records), "application/vnd.google-earth.kml+xml");

        if (outputFormat.Contains("csv", StringComparison.OrdinalIgnoreCase))
        {
            // Semicolon-separated. The header is fid, then every attribute name found across the
            // returned records with case-insensitive duplicates removed and the first spelling
            // kept, then wkt.
            var csv = new StringBuilder();
            // A byte-order mark character is written first, which marks the text as UTF-8 for
            // readers that look for one.
            csv.Append('\uFEFF');
            var columns = records.SelectMany(r => r.Attributes.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            csv.Append("fid;");
            csv.Append(string.Join(';', columns.Select(CsvCell)));
            // With no attribute columns the header is fid;wkt. Otherwise ;wkt follows the last
            // column name.
            csv.AppendLine(columns.Count > 0 ? ";wkt" : "wkt");
            var row = 0;
            foreach (var r in records)
            {
                // A record without an Id gets a running number. Because ?? only evaluates row++
                // when Id is null, the numbers 0, 1, 2 are counted among id-less records only.
                csv.Append(CsvCell(r.Id ?? (row++).ToString())).Append(';');
                foreach (var column in columns)
                {
                    // A missing attribute leaves value null, which is written as an empty cell.
                    r.Attributes.TryGetValue(column, out var value);
                    csv.Append(CsvCell(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")).Append(';');
                }
                // Geometry is written last as WKT in the output CRS, with no separator after it.
                csv.AppendLine(CsvCell(r.Geometry?.ToText() ?? ""));
            }
            return Results.Text(csv.ToString(), "text/csv", Encoding.UTF8);
        }

        // GML carries paging links. next is added when hasMore is true, and previous when
        // STARTINDEX is above 0, with its start clamped at 0, so STARTINDEX=5 with COUNT=10 links
        // back to STARTINDEX=0.
        if (!outputFormat.Contains("json", StringComparison.OrdinalIgnoreCase))
            return Results.Content(GmlWriter.Write(resolved.Workspace.Id, resolved.Layer.Id, records, outSrid,
                    SchemaLocation(ctx, resolved), matched,
                    hasMore ? PageUrl(ctx, q, Math.Max(0, startIndex) + count, count) : null,
                    startIndex > 0 ? PageUrl(ctx, q, Math.Max(0, startIndex - count), count) : null),
                "application/gml+xml; version=3.2");

        // GeoJSON output carries no paging links and no numberMatched. Attributes are copied into
        // an AttributesTable and serialised with the shared GeoJson options.
        var collection = new FeatureCollection();
        foreach (var r in records)
        {
            var attributes = new AttributesTable();
            foreach (var (name, value) in r.Attributes)
                attributes.Add(name, value);
            collection.Add(new Feature(r.Geometry, attributes));
        }
        return Results.Json(collection, OgcShared.GeoJson, "application/geo+json");
    }

    /// <summary>GetPropertyValue: the values of one feature property for a feature type.</summary>
    private static async Task<IResult> GetPropertyValueAsync(ICatalog catalog, IDataStoreFactory factory, IQueryCollection q, string? scope, CancellationToken ct)
    {
        // Returns the values of VALUEREFERENCE from up to COUNT records. There is no FILTER,
        // SORTBY, STARTINDEX or reprojection here, and the only bbox handling is axis order.
        var typeNames = q["TYPENAMES"].ToString();
        var typeName = string.IsNullOrEmpty(typeNames) ? q["TYPENAME"].ToString() : typeNames;

        var parts = OgcShared.ResolveScopedLayer(WfsNamespaces.ResolveKvpTypeName(typeName, q["NAMESPACES"].ToString()), scope);
        if (parts is null)
            return WfsException("InvalidParameterValue", "TYPENAMES must be 'workspace:layer'.");

        var resolved = catalog.ResolveServable(parts.Value.Item1, parts.Value.Item2, ServiceProtocols.Wfs);
        // Uses the same resolution and WFS-enabled check as GetFeature, with a plain 404 on
        // failure.
        if (resolved is null || !resolved.Workspace.IsServiceEnabled(ServiceProtocols.Wfs))
            return Results.NotFound();

        // Tells a VALUEREFERENCE that is present but blank apart from one that is absent, so each
        // gets its own exception code.
        var valueRef = q["VALUEREFERENCE"].ToString();
        if (string.IsNullOrWhiteSpace(valueRef))
            return q.ContainsKey("VALUEREFERENCE")
                ? WfsError("InvalidParameterValue", "VALUEREFERENCE must not be empty.", "VALUEREFERENCE")
                : WfsError("MissingParameterValue", "VALUEREFERENCE is required.", "VALUEREFERENCE");

        var cql = q["CQL_FILTER"].ToString();
        var cqlFilter = string.IsNullOrWhiteSpace(cql) ? null : StyleFilter.Parse(cql);
        if (!string.IsNullOrWhiteSpace(cql) && cqlFilter is null)
            return WfsError("InvalidParameterValue", "CQL_FILTER could not be parsed.", "CQL_FILTER");

        var count = int.TryParse((string?)q["COUNT"], out var requested) ? Math.Clamp(requested, 1, MaxFeatureLimit) : 1000;
        // Without a CQL filter the store limit equals COUNT. With one, up to 10,000,000 records
        // are requested, because the filter runs here and any number of records may be skipped.
        // The loop below stops as soon as COUNT values are collected.
        var fq = new FeatureQuery { OutputSrid = 4326, Limit = cqlFilter is null ? count : MaxFeatureLimit };

        var bbox = q["BBOX"].ToString();
        if (!string.IsNullOrWhiteSpace(bbox))
        {
            var p = bbox.Split(',');
            if (p.Length >= 4
                && double.TryParse(p[0], CultureInfo.InvariantCulture, out var minX)
                && double.TryParse(p[1], CultureInfo.InvariantCulture, out var minY)
                && double.TryParse(p[2], CultureInfo.InvariantCulture, out var maxX)
                && double.TryParse(p[3], CultureInfo.InvariantCulture, out var maxY))
            {
                // Swaps lat/lon pairs by the same rule as GetFeature when a CRS element is given.
                if (p.Length >= 5 && UsesLatLonAxis(p[4], ParseEpsg(p[4])))
                {
                    (minX, minY) = (minY, minX);
                    (maxX, maxY) = (maxY, maxX);
                }
                fq.Bbox = new BoundingBox(minX, minY, maxX, maxY, 4326);
            }
        }

        var store = factory.Open(resolved.DataStore);
        var values = new List<string>();
        try
        {
            await foreach (var record in store.QueryAsync(resolved.Layer, fq, ct))
            {
                if (cqlFilter is not null && !cqlFilter.Matches(record.Attributes))
                    continue;
                // A record without the property, or with a null value, adds nothing, so fewer than
                // COUNT values can come back.
                if (record.Attributes.TryGetValue(valueRef, out var value) && value is not null)
                    values.Add(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                // Checked after each addition, so the loop ends at exactly count values when
                // enough are found.
                if (values.Count >= count)
                    break;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return WfsError("NoApplicableCode", "The data source could not be queried: " + ex.Message, null);
        }

        // The property name becomes an element name. 2nd-level turns into 2nd_level, and the
        // leading digit then gets an underscore prefix, giving _2nd_level.
        var element = Sanitize(valueRef);
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // The workspace id is used as the XML prefix, bound to that workspace's feature namespace.
        var prefix = resolved.Workspace.Id;
        sb.AppendLine($"<wfs:ValueCollection xmlns:wfs=\"http://www.opengis.net/wfs/2.0\" xmlns:{prefix}=\"{WfsNamespaces.Feature(prefix)}\" numberReturned=\"{values.Count}\">");
        foreach (var value in values)
            sb.AppendLine($"  <wfs:member><{prefix}:{element}>{System.Security.SecurityElement.Escape(value)}</{prefix}:{element}></wfs:member>");
        sb.AppendLine("</wfs:ValueCollection>");
        return Results.Content(sb.ToString(), "application/gml+xml");
    }

    /// <summary>
    /// Writes a shorter form of the report WfsException builds, without schemaLocation or xml:lang,
    /// and without setting an HTTP status code on the response.
    /// </summary>
    private static IResult WfsError(string code, string text, string? locator)
    {
        var locatorAttr = locator is null ? "" : " locator=\"" + locator + "\"";
        var escaped = System.Security.SecurityElement.Escape(text);
        return Results.Content(
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><ows:ExceptionReport xmlns:ows=\"http://www.opengis.net/ows/1.1\" version=\"2.0.0\"><ows:Exception exceptionCode=\"{code}\"{locatorAttr}><ows:ExceptionText>{escaped}</ows:ExceptionText></ows:Exception></ows:ExceptionReport>",
            "text/xml");
    }

    /// <summary>
    /// Builds an element name. Every character that is not a Unicode letter or digit becomes an
    /// underscore, so non-ASCII letters are kept. Empty input gives "_".
    /// </summary>
    private static string Sanitize(string name)
    {
        var cleaned = new string(name.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        return cleaned.Length != 0 && !char.IsDigit(cleaned[0]) ? cleaned : "_" + cleaned;
    }

    /// <summary>
    /// The main error path. It writes an OWS 1.1 ExceptionReport with schemaLocation and xml:lang,
    /// with status 400 unless the caller passes another. Callers in this class pass 403 for
    /// scan-budget refusals and 404 for unknown ids. The text is XML-escaped.
    /// </summary>
    private static IResult WfsException(string code, string text, string? locator = null, int status = 400)
    {
        var locatorAttr = locator is null ? "" : " locator=\"" + locator + "\"";
        var escaped = System.Security.SecurityElement.Escape(text);
        return Results.Content(
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><ows:ExceptionReport xmlns:ows=\"http://www.opengis.net/ows/1.1\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.opengis.net/ows/1.1 http://schemas.opengis.net/ows/1.1.0/owsExceptionReport.xsd\" version=\"2.0.0\" xml:lang=\"en\"><ows:Exception exceptionCode=\"{code}\"{locatorAttr}><ows:ExceptionText>{escaped}</ows:ExceptionText></ows:Exception></ows:ExceptionReport>",
            "text/xml", null, status);
    }

    /// <summary>
    /// Rebuilds the request URL for another page. It drops STARTINDEX, COUNT, RESULTTYPE and empty
    /// parameters, percent-escapes the rest, then appends the new COUNT and STARTINDEX. Because
    /// RESULTTYPE is dropped, a link taken from a hits response returns features.
    /// ?TYPENAMES=a:b&amp;COUNT=10 with startIndex 10 becomes
    /// ?TYPENAMES=a%3Ab&amp;COUNT=10&amp;STARTINDEX=10.
    /// </summary>
    internal static string PageUrl(HttpContext ctx, IQueryCollection q, int startIndex, int count)
    {
        var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{ctx.Request.Path}";
        var pairs = q
            .Where(kv => !kv.Key.Equals("STARTINDEX", StringComparison.OrdinalIgnoreCase)
                && !kv.Key.Equals("COUNT", StringComparison.OrdinalIgnoreCase)
                && !kv.Key.Equals("RESULTTYPE", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(kv.Value.ToString()))
            .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value.ToString()))
            .Append($"COUNT={count}")
            .Append($"STARTINDEX={startIndex}");
        return baseUrl + "?" + string.Join("&", pairs);
    }

    /// <summary>
    /// Writes an empty FeatureCollection with the given numberMatched, numberReturned="0" and a UTC
    /// timestamp. The optional next link keeps the same STARTINDEX and COUNT, so it leads to the
    /// first page of actual features for the query.
    /// </summary>
    private static IResult HitsResponse(HttpContext ctx, IQueryCollection q, ResolvedLayer r, string matched, int startIndex, int count, bool hasMore)
    {
        var ws = r.Workspace.Id;
        var next = hasMore
            ? " next=\"" + System.Security.SecurityElement.Escape(PageUrl(ctx, q, Math.Max(0, startIndex), count)) + "\""
            : "";
        return Results.Content(
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><wfs:FeatureCollection xmlns:wfs=\"http://www.opengis.net/wfs/2.0\" xmlns:{ws}=\"{WfsNamespaces.Feature(ws)}\" numberMatched=\"{matched}\" numberReturned=\"0\" timeStamp=\"{DateTimeOffset.UtcNow:O}\"{next}/>",
            "application/gml+xml; version=3.2");
    }

    /// <summary>
    /// Pairs the WFS namespace with its public schema, and the workspace feature namespace with a
    /// DescribeFeatureType URL on this endpoint for this one type, with the type name
    /// percent-escaped.
    /// </summary>
    internal static string SchemaLocation(HttpContext ctx, ResolvedLayer r)
    {
        var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{ctx.Request.Path}";
        var typeName = Uri.EscapeDataString(OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id));
        return "http://www.opengis.net/wfs/2.0 http://schemas.opengis.net/wfs/2.0/wfs.xsd " +
            $"{WfsNamespaces.Feature(r.Workspace.Id)} {baseUrl}?SERVICE=WFS&VERSION=2.0.0&REQUEST=DescribeFeatureType&TYPENAMES={typeName}";
    }

    /// <summary>
    /// Without TYPENAMES, describes every WFS layer in scope. With it, each comma-separated name
    /// must resolve, or the whole request fails naming that type. Layers from one workspace give
    /// one inline schema. Layers from several workspaces give a wrapper that imports one
    /// DescribeFeatureType URL per workspace, since one XSD document has a single targetNamespace.
    /// </summary>
    private static async Task<IResult> DescribeFeatureTypeAsync(HttpContext ctx, ICatalog catalog, IDataStoreFactory factory, IQueryCollection q, string? scope, CancellationToken ct)
    {
        var typeNames = q["TYPENAMES"].ToString();
        if (string.IsNullOrWhiteSpace(typeNames))
            typeNames = q["TYPENAME"].ToString();

        List<ResolvedLayer> layers;
        if (string.IsNullOrWhiteSpace(typeNames))
        {
            // An unscoped request collects the layers of all workspaces, which leads to the
            // wrapper below whenever more than one workspace has WFS layers.
            layers = catalog.LayersWithProtocol(ServiceProtocols.Wfs)
                .Where(r => scope is null || r.Workspace.Id == scope)
                .ToList();
        }
        else
        {
            layers = new List<ResolvedLayer>();
            foreach (var name in typeNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var parts = OgcShared.ResolveScopedLayer(WfsNamespaces.ResolveKvpTypeName(name, q["NAMESPACES"].ToString()), scope);
                var layer = parts is null ? null : catalog.ResolveServable(parts.Value.Item1, parts.Value.Item2, ServiceProtocols.Wfs);
                if (layer is null)
                    return WfsException("InvalidParameterValue", "Feature type '" + name + "' is not defined.", "TYPENAMES");
                layers.Add(layer);
            }
        }

        // Layers are grouped by workspace id with an ordinal comparer.
        var groups = layers.GroupBy(r => r.Workspace.Id, StringComparer.Ordinal).ToList();
        if (groups.Count > 1)
        {
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{ctx.Request.Path}";
            var wrapper = new StringBuilder();
            wrapper.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            wrapper.AppendLine("<xsd:schema xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" elementFormDefault=\"qualified\" version=\"1.0\">");
            wrapper.AppendLine(WfsSchemaImport);
            foreach (var group in groups)
            {
                var names = string.Join(",", group.Select(r => OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id)));
                // The ampersands are written as &amp; because the URL sits in an XML attribute.
                // Commas are restored after escaping, so the type list reads name,name.
                var location = baseUrl + "?SERVICE=WFS&amp;VERSION=2.0.0&amp;REQUEST=DescribeFeatureType&amp;TYPENAMES=" + Uri.EscapeDataString(names).Replace("%2C", ",");
                wrapper.AppendLine($"  <xsd:import namespace=\"{WfsNamespaces.Feature(group.Key)}\" schemaLocation=\"{location}\"/>");
            }
            wrapper.AppendLine("</xsd:schema>");
            return Results.Content(wrapper.ToString(), "application/gml+xml; version=3.2");
        }

        // With no layers at all, an empty schema is still produced, with the scope id as prefix or
        // "default" when unscoped.
        var wsId = groups.Count != 1 ? scope ?? "default" : groups[0].Key;
        var ns = WfsNamespaces.Feature(wsId);
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // The workspace id is the namespace prefix, and targetNamespace is the workspace feature
        // namespace.
        sb.AppendLine($"<xsd:schema xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:gml=\"http://www.opengis.net/gml/3.2\" xmlns:{wsId}=\"{ns}\" targetNamespace=\"{ns}\" elementFormDefault=\"qualified\" version=\"1.0\">");
        sb.AppendLine(WfsSchemaImport);
        sb.AppendLine("  <xsd:import namespace=\"http://www.opengis.net/gml/3.2\" schemaLocation=\"http://schemas.opengis.net/gml/3.2.1/gml.xsd\"/>");
        foreach (var r in layers)
        {
            var lid = r.Layer.Id;
            // For each layer: a complexType named after the layer with a Type suffix, extending
            // gml:AbstractFeatureType, with every attribute as an optional nillable element plus
            // one geometry property, followed by a global element in the gml:AbstractFeature
            // substitution group.
            sb.AppendLine($"  <xsd:complexType name=\"{lid}Type\">");
            sb.AppendLine("    <xsd:complexContent><xsd:extension base=\"gml:AbstractFeatureType\"><xsd:sequence>");
            // Field names pass through Sanitize, the same transformation GetPropertyValue applies
            // to its element names, and the data types are mapped by XsdType.
            foreach (var field in await EffectiveFieldsAsync(factory, r, ct))
                sb.AppendLine($"      <xsd:element name=\"{Sanitize(field.Name)}\" type=\"xsd:{XsdType(field.DataType)}\" minOccurs=\"0\" nillable=\"true\"/>");
            // The geometry property type is derived from the layer's declared geometry type name.
            sb.AppendLine($"      <xsd:element name=\"geometry\" type=\"{GmlPropertyType(r.Layer.GeometryType)}\" minOccurs=\"0\" nillable=\"true\"/>");
            sb.AppendLine("    </xsd:sequence></xsd:extension></xsd:complexContent>");
            sb.AppendLine("  </xsd:complexType>");
            sb.AppendLine($"  <xsd:element name=\"{lid}\" type=\"{wsId}:{lid}Type\" substitutionGroup=\"gml:AbstractFeature\"/>");
        }
        sb.AppendLine("</xsd:schema>");
        return Results.Content(sb.ToString(), "application/gml+xml; version=3.2");
    }

    /// <summary>
    /// Non-geometry fields configured on the layer take precedence. Only when none are configured
    /// are the store's columns described, and that answer is cached under a key made of the
    /// workspace, the layer and the layer's UpdatedUtc ticks, so any change to the layer's
    /// timestamp produces a new key and a fresh discovery.
    /// </summary>
    private static async Task<IReadOnlyList<AttributeField>> EffectiveFieldsAsync(IDataStoreFactory factory, ResolvedLayer r, CancellationToken ct)
    {
        var configured = r.Layer.Fields.Where(f => !f.IsGeometry).ToList();
        if (configured.Count > 0)
            return configured;

        // Workspace a with layer b and UpdatedUtc ticks T give the key a/b@T.
        var key = $"{r.Workspace.Id}/{r.Layer.Id}@{r.Layer.UpdatedUtc.UtcTicks}";
        if (DiscoveredFields.TryGetValue(key, out var cached))
            return cached;

        IReadOnlyList<AttributeField> discovered;
        // A store that fails to describe its columns gives an empty field list. That result is not
        // cached, so the next call asks the store again.
        try
        {
            discovered = (await factory.Open(r.DataStore).DescribeColumnsAsync(r.Layer, ct))
                .Where(f => !f.IsGeometry)
                .ToList();
        }
        catch
        {
            return Array.Empty<AttributeField>();
        }
        // Two concurrent requests can both discover the columns, and the indexer assignment keeps
        // whichever result is written last.
        DiscoveredFields[key] = discovered;
        return discovered;
    }

    /// <summary>
    /// Whether the request's coordinates follow the OGC CRS-URN axis convention, in which
    /// geodetic CRSs (EPSG:4326 and other lat/lon geodetics) are ordered latitude-first.
    /// CRS:84 and the legacy projected CRSs keep the traditional X (easting/lon) first.
    /// </summary>
    private static bool UsesLatLonAxis(string crsToken, int epsg)
    {
        // No CRS token means the default BBOX order, lon/lat.
        if (string.IsNullOrWhiteSpace(crsToken)) return false;
        if (crsToken.Contains("CRS:84", StringComparison.OrdinalIgnoreCase) || crsToken.Contains("CRS84", StringComparison.OrdinalIgnoreCase)) return false;
        // Only these three geodetic codes swap axes; any other code, including projected ones such
        // as 3857 or 3035, stays x/y. Only the CRS84 forms are excluded above, so a plain
        // EPSG:4326 token also swaps.
        return epsg is 4326 or 4258 or 4269;
    }

    /// <summary>
    /// Substring tests run in order, so each MULTI form is tested before its singular form:
    /// MULTIPOINT before POINT, and MULTILINE before LINE. MultiLineString upper-cases to
    /// MULTILINESTRING and matches MULTILINE. A null or unrecognised type gives
    /// gml:GeometryPropertyType.
    /// </summary>
    private static string GmlPropertyType(string? geometryType)
    {
        var t = (geometryType ?? "").ToUpperInvariant();
        return t.Contains("MULTIPOINT") ? "gml:MultiPointPropertyType"
            : t.Contains("POINT") ? "gml:PointPropertyType"
            : t.Contains("MULTILINE") || t.Contains("MULTICURVE") ? "gml:MultiCurvePropertyType"
            : t.Contains("LINE") || t.Contains("CURVE") ? "gml:CurvePropertyType"
            : t.Contains("MULTIPOLYGON") || t.Contains("MULTISURFACE") ? "gml:MultiSurfacePropertyType"
            : t.Contains("POLYGON") || t.Contains("SURFACE") ? "gml:SurfacePropertyType"
            : "gml:GeometryPropertyType";
    }

    /// <summary>
    /// Maps configured data type names to XSD built-in types, ignoring case. decimal and float are
    /// widened to double, and any unknown name falls back to string.
    /// </summary>
    private static string XsdType(string t) => t.ToLowerInvariant() switch
    {
        "int" or "integer" => "int",
        "long" => "long",
        "decimal" or "double" or "float" => "double",
        "boolean" or "bool" => "boolean",
        "date" => "date",
        "datetime" => "dateTime",
        _ => "string"
    };

    /// <summary>
    /// Builds the capabilities document as text in a fixed order: service identification and
    /// provider, operations with their parameters and constraints, optional INSPIRE extended
    /// capabilities, the feature type list, then the filter capabilities. A scope limits the
    /// namespace declarations, the INSPIRE data and the feature types to one workspace.
    /// </summary>
    private static string BuildCapabilities(HttpContext ctx, ICatalog catalog, string? scope)
    {
        var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}{ctx.Request.Path}";
        var ws = scope is null ? null : catalog.GetWorkspace(scope);

        // -- INSPIRE Download Service extended capabilities -------------------
        var inspireOn = InspireSupport.Enabled(ws);
        // A language is resolved only for a scoped workspace. Unscoped titles use each workspace's
        // default language.
        var inspireLang = ws == null ? null : InspireSupport.ResolveLanguage(ws, ctx.Request.Query["LANGUAGE"].ToString());
        // INSPIRE is switched off for a scope with no WFS layers, so the extended section is not
        // written without feature types.
        if (inspireOn && !catalog.LayersWithProtocol(ServiceProtocols.Wfs).Any(r => r.Workspace.Id == scope))
            inspireOn = false;

        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // Declares one xmlns per distinct workspace that has WFS layers, compared
        // case-insensitively, so the prefixed type names in the list below resolve.
        var extraNs = string.Concat(catalog.LayersWithProtocol(ServiceProtocols.Wfs)
            .Where(r => scope is null || r.Workspace.Id == scope)
            .Select(r => r.Workspace.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            .Select(w => $" xmlns:{System.Security.SecurityElement.Escape(w)}=\"{WfsNamespaces.Feature(w)}\""));
        sb.AppendLine($"<wfs:WFS_Capabilities version=\"2.0.0\" xmlns:wfs=\"http://www.opengis.net/wfs/2.0\" xmlns:ows=\"http://www.opengis.net/ows/1.1\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" xmlns:fes=\"http://www.opengis.net/fes/2.0\" xmlns:gml=\"http://www.opengis.net/gml/3.2\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"{extraNs}{(inspireOn ? " xmlns:inspire_common=\"http://inspire.ec.europa.eu/schemas/common/1.0\" xmlns:inspire_dls=\"http://inspire.ec.europa.eu/schemas/inspire_dls/1.0\"" : "")} xsi:schemaLocation=\"http://www.opengis.net/wfs/2.0 http://schemas.opengis.net/wfs/2.0/wfs.xsd{(inspireOn ? " http://inspire.ec.europa.eu/schemas/inspire_dls/1.0 https://inspire.ec.europa.eu/schemas/inspire_dls/1.0/inspire_dls.xsd" : "")}\">");
        sb.AppendLine("  <ows:ServiceIdentification>");
        sb.AppendLine("    <ows:Title>MapSystem Feature Service</ows:Title>");
        sb.AppendLine("    <ows:ServiceType>WFS</ows:ServiceType>");
        sb.AppendLine("    <ows:ServiceTypeVersion>2.0.0</ows:ServiceTypeVersion>");
        sb.AppendLine("  </ows:ServiceIdentification>");
        sb.AppendLine("  <ows:ServiceProvider>");
        sb.AppendLine("    <ows:ProviderName>MapSystem</ows:ProviderName>");
        sb.AppendLine($"    <ows:ProviderSite xlink:href=\"{baseUrl}\"/>");
        sb.AppendLine("    <ows:ServiceContact>");
        sb.AppendLine("      <ows:IndividualName>MapSystem Administrator</ows:IndividualName>");
        sb.AppendLine("    </ows:ServiceContact>");
        sb.AppendLine("  </ows:ServiceProvider>");
        sb.AppendLine("  <ows:OperationsMetadata>");
        // Evaluated once and used both for the Transaction operation element and for the
        // ImplementsTransactionalWFS constraint, so the two always agree.
        var txn = WfsTransaction.MayAdvertise(ctx);
        if (txn)
            sb.AppendLine($"    <ows:Operation name=\"Transaction\"><ows:DCP><ows:HTTP><ows:Post xlink:href=\"{baseUrl}\"/></ows:HTTP></ows:DCP></ows:Operation>");
        // Each operation advertises GET and POST at the same URL, matching the GET and POST routes
        // MapWfs registers.
        foreach (var op in new[] { "GetCapabilities", "DescribeFeatureType", "GetFeature", "GetPropertyValue", "ListStoredQueries", "DescribeStoredQueries" })
        {
            sb.AppendLine($"    <ows:Operation name=\"{op}\">");
            sb.AppendLine("      <ows:DCP><ows:HTTP>");
            sb.AppendLine($"        <ows:Get xlink:href=\"{baseUrl}\"/>");
            sb.AppendLine($"        <ows:Post xlink:href=\"{baseUrl}\"/>");
            sb.AppendLine("      </ows:HTTP></ows:DCP>");
            // The 'resolve' parameter: only local resolution is offered.
            if (op == "GetFeature" || op == "GetPropertyValue")
                sb.AppendLine("      <ows:Parameter name=\"resolve\"><ows:AllowedValues><ows:Value>none</ows:Value><ows:Value>local</ows:Value></ows:AllowedValues></ows:Parameter>");
            if (op == "GetFeature")
            {
                // These outputFormat values correspond to the substring checks in GetFeatureAsync,
                // where anything that does not match kml, csv or json is written as GML.
                sb.AppendLine("      <ows:Parameter name=\"outputFormat\"><ows:AllowedValues>");
                sb.AppendLine("        <ows:Value>application/gml+xml; version=3.2</ows:Value>");
                sb.AppendLine("        <ows:Value>text/xml; subtype=gml/3.2</ows:Value>");
                sb.AppendLine("        <ows:Value>GML32</ows:Value>");
                sb.AppendLine("        <ows:Value>application/geo+json</ows:Value>");
                sb.AppendLine("        <ows:Value>application/json</ows:Value>");
                sb.AppendLine("        <ows:Value>csv</ows:Value>");
                sb.AppendLine("        <ows:Value>application/vnd.google-earth.kml+xml</ows:Value>");
                sb.AppendLine("      </ows:AllowedValues><ows:DefaultValue>application/gml+xml; version=3.2</ows:DefaultValue></ows:Parameter>");

                sb.AppendLine("      <ows:Constraint name=\"ImplementsResultPaging\"><ows:NoValues/><ows:DefaultValue>TRUE</ows:DefaultValue></ows:Constraint>");
                sb.AppendLine("      <ows:Constraint name=\"ImplementsSorting\"><ows:NoValues/><ows:DefaultValue>TRUE</ows:DefaultValue></ows:Constraint>");
            }
            sb.AppendLine("    </ows:Operation>");
        }
        // Conformance constraints (OWS 1.1 ows:Constraint).
        foreach (var (name, value) in new[] {
            ("KVPEncoding",                "TRUE"),
            ("XMLEncoding",                "TRUE"),
            ("SOAPEncoding",               "FALSE"),
            ("ImplementsBasicWFS",         "TRUE"),
            ("ImplementsTransactionalWFS", txn ? "TRUE" : "FALSE"),
            ("ImplementsLockingWFS",       "FALSE"),
            // No inheritance, joins, versioning or remote resolution.
            ("ImplementsInheritance",      "FALSE"),
            ("ImplementsRemoteResolve",    "FALSE"),
            ("ImplementsResultPaging",     "TRUE"),
            ("ImplementsStandardJoins",    "FALSE"),
            ("ImplementsSpatialJoins",     "FALSE"),
            ("ImplementsTemporalJoins",    "FALSE"),
            ("ImplementsFeatureVersioning","FALSE"),
            // Stored queries are server-defined and read-only: there is no CreateStoredQuery
            // or DropStoredQuery operation to manage them.
            ("ManageStoredQueries",        "FALSE")
        })
        {
            sb.AppendLine($"    <ows:Constraint name=\"{name}\"><ows:NoValues/><ows:DefaultValue>{value}</ows:DefaultValue></ows:Constraint>");
        }
        // A CountDefault of 1000 matches the COUNT that GetFeature and GetPropertyValue use when
        // none is given.
        sb.AppendLine("    <ows:Constraint name=\"CountDefault\"><ows:NoValues/><ows:DefaultValue>1000</ows:DefaultValue></ows:Constraint>");
        sb.AppendLine("    <ows:Constraint name=\"QueryExpressions\"><ows:AllowedValues><ows:Value>wfs:Query</ows:Value><ows:Value>wfs:StoredQuery</ows:Value></ows:AllowedValues></ows:Constraint>");

        if (inspireOn)
        {
            var featureTypeIds = catalog.LayersWithProtocol(ServiceProtocols.Wfs)
                .Where(r => r.Workspace.Id == scope)
                .Select(r => InspireSupport.DatasetIdentifier(r, $"{ctx.Request.Scheme}://{ctx.Request.Host}/{r.Workspace.Id}"))
                .ToList();
            // DefaultIfEmpty keeps Max from throwing when the scoped workspace has no WFS layers.
            var latest = catalog.LayersWithProtocol(ServiceProtocols.Wfs)
                .Where(r => r.Workspace.Id == scope)
                .Select(r => r.Layer.UpdatedUtc)
                .DefaultIfEmpty(DateTimeOffset.UnixEpoch)
                .Max();

            sb.AppendLine("    <ows:ExtendedCapabilities>");
            InspireSupport.WriteExtendedCapabilities(sb, "      ", "inspire_dls", "download", "infoFeatureAccessService", baseUrl + "?SERVICE=WFS&REQUEST=GetCapabilities", ws!, inspireLang, latest, featureTypeIds);
            sb.AppendLine("    </ows:ExtendedCapabilities>");
        }

        sb.AppendLine("  </ows:OperationsMetadata>");

        sb.AppendLine("  <wfs:FeatureTypeList>");
        // Iterates all WFS layers and, when scoped, skips those of other workspaces.
        foreach (var r in catalog.LayersWithProtocol(ServiceProtocols.Wfs))
        {
            if (scope is not null && r.Workspace.Id != scope) continue;
            var typeName = OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id);
            sb.AppendLine("    <wfs:FeatureType>");
            sb.AppendLine($"      <wfs:Name>{typeName}</wfs:Name>");
            // The title is resolved in the INSPIRE language when there is one, otherwise in the
            // workspace default, and is XML-escaped.
            sb.AppendLine($"      <wfs:Title>{System.Security.SecurityElement.Escape(r.Layer.Title.Resolve(inspireLang ?? r.Workspace.DefaultLanguage, r.Workspace.DefaultLanguage))}</wfs:Title>");
            // Every feature type advertises the same CRS list. The WGS84BoundingBox is written
            // only for a valid extent stored in 4326.
            sb.AppendLine("      <wfs:DefaultCRS>urn:ogc:def:crs:EPSG::4326</wfs:DefaultCRS>");
            sb.AppendLine("      <wfs:OtherCRS>urn:ogc:def:crs:EPSG::3857</wfs:OtherCRS>");
            sb.AppendLine("      <wfs:OtherCRS>urn:ogc:def:crs:EPSG::4258</wfs:OtherCRS>");
            sb.AppendLine("      <wfs:OtherCRS>urn:ogc:def:crs:EPSG::3035</wfs:OtherCRS>");
            if (r.Layer.Extent is { IsValid: true } ext && ext.Srid == 4326)
            {
                sb.AppendLine("      <ows:WGS84BoundingBox>");
                sb.AppendLine($"        <ows:LowerCorner>{Inv(ext.MinX)} {Inv(ext.MinY)}</ows:LowerCorner>");
                sb.AppendLine($"        <ows:UpperCorner>{Inv(ext.MaxX)} {Inv(ext.MaxY)}</ows:UpperCorner>");
                sb.AppendLine("      </ows:WGS84BoundingBox>");
            }
            // Time/elevation dimension columns are advertised as keywords.
            var v = r.Layer.Vector;
            // v may be null. The null-conditional checks here guard the v! dereferences inside the
            // block.
            if (!string.IsNullOrWhiteSpace(v?.TimeColumn) || !string.IsNullOrWhiteSpace(v?.ElevationColumn))
            {
                sb.AppendLine("      <ows:Metadata>");
                if (!string.IsNullOrWhiteSpace(v!.TimeColumn))
                    sb.AppendLine($"        <ows:Keyword>dimension:time={System.Security.SecurityElement.Escape(v.TimeColumn!)}</ows:Keyword>");
                if (!string.IsNullOrWhiteSpace(v.ElevationColumn))
                    sb.AppendLine($"        <ows:Keyword>dimension:elevation={System.Security.SecurityElement.Escape(v.ElevationColumn!)}</ows:Keyword>");
                sb.AppendLine("      </ows:Metadata>");
            }
            sb.AppendLine("    </wfs:FeatureType>");
        }
        sb.AppendLine("  </wfs:FeatureTypeList>");

        AppendFilterCapabilities(sb);
        sb.AppendLine("</wfs:WFS_Capabilities>");
        return sb.ToString();
    }

    /// <summary>
    /// fes:Filter_Capabilities: the supported filter conformance classes and operators.
    /// </summary>
    private static void AppendFilterCapabilities(StringBuilder sb)
    {
        // A fixed conformance list. The comparison operators come from FesFilter.Comparisons plus
        // four fixed names, so an operator added to that list is advertised here without a change
        // to this method.
        sb.AppendLine("  <fes:Filter_Capabilities>");
        sb.AppendLine("    <fes:Conformance>");
        foreach (var (name, value) in new[] {
            ("ImplementsQuery", "TRUE"),
            ("ImplementsAdHocQuery", "TRUE"),
            ("ImplementsFunctions", "FALSE"),
            ("ImplementsResourceId", "TRUE"),
            ("ImplementsMinStandardFilter", "TRUE"),
            ("ImplementsStandardFilter", "TRUE"),
            ("ImplementsMinSpatialFilter", "TRUE"),
            ("ImplementsSpatialFilter", "FALSE"),
            ("ImplementsMinTemporalFilter", "FALSE"),
            ("ImplementsTemporalFilter", "FALSE"),
            ("ImplementsVersionNav", "FALSE"),
            ("ImplementsSorting", "TRUE"),
            ("ImplementsExtendedOperators", "FALSE"),
            ("ImplementsMinimumXPath", "TRUE"),
            ("ImplementsSchemaElementFunc", "FALSE") })
        {
            sb.AppendLine($"      <fes:Constraint name=\"{name}\">");
            sb.AppendLine("        <ows:NoValues/>");
            sb.AppendLine($"        <ows:DefaultValue>{value}</ows:DefaultValue>");
            sb.AppendLine("      </fes:Constraint>");
        }
        sb.AppendLine("    </fes:Conformance>");
        sb.AppendLine("    <fes:Id_Capabilities><fes:ResourceIdentifier name=\"fes:ResourceId\"/></fes:Id_Capabilities>");
        sb.AppendLine("    <fes:Scalar_Capabilities>");
        sb.AppendLine("      <fes:LogicalOperators/>");
        sb.AppendLine("      <fes:ComparisonOperators>");
        foreach (var (name, _) in FesFilter.Comparisons)
            sb.AppendLine($"        <fes:ComparisonOperator name=\"{name}\"/>");
        sb.AppendLine("        <fes:ComparisonOperator name=\"PropertyIsLike\"/>");
        sb.AppendLine("        <fes:ComparisonOperator name=\"PropertyIsBetween\"/>");
        sb.AppendLine("        <fes:ComparisonOperator name=\"PropertyIsNull\"/>");
        sb.AppendLine("        <fes:ComparisonOperator name=\"PropertyIsNil\"/>");
        sb.AppendLine("      </fes:ComparisonOperators>");
        sb.AppendLine("    </fes:Scalar_Capabilities>");
        sb.AppendLine("    <fes:Spatial_Capabilities>");
        // Only the BBOX operator on envelopes is offered.
        sb.AppendLine("      <fes:GeometryOperands><fes:GeometryOperand name=\"gml:Envelope\"/></fes:GeometryOperands>");
        sb.AppendLine("      <fes:SpatialOperators><fes:SpatialOperator name=\"BBOX\"/></fes:SpatialOperators>");
        sb.AppendLine("    </fes:Spatial_Capabilities>");
        sb.AppendLine("  </fes:Filter_Capabilities>");
    }

    /// <summary>
    /// Formats with the invariant culture, so decimals are written with a point whatever the server
    /// locale.
    /// </summary>
    private static string Inv(double v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Quotes a cell only when it contains the separator, a double quote or a newline, and doubles
    /// any quotes inside it. a;"b becomes "a;""b".
    /// </summary>
    private static string CsvCell(string s)
    {
        if (!s.Contains(';') && !s.Contains('"') && !s.Contains('\n'))
            return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Orders attribute values for SORTBY. Nulls come first, values are compared as numbers when
    /// both sides are numeric (numeric strings included), and otherwise as ordinal strings. "10"
    /// against 9 compares as 10 &gt; 9, while "abc" against 9 is compared as text.
    /// </summary>
    private sealed class AttrComparer : IComparer<object>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every sort.
        /// </summary>
        public static readonly AttrComparer Instance = new();

        public int Compare(object? a, object? b)
        {
            if (a is null && b is null) return 0;
            if (a is null) return -1;
            if (b is null) return 1;
            // Both sides must convert to numbers; a number compared with a non-numeric string
            // falls back to text comparison.
            if (TryNum(a, out var x) && TryNum(b, out var y))
                return x.CompareTo(y);
            return string.CompareOrdinal(
                Convert.ToString(a, CultureInfo.InvariantCulture),
                Convert.ToString(b, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Recognises the common boxed numeric types, and strings that parse with NumberStyles.Any
        /// in the invariant culture. " 1,000 " parses as 1000, since surrounding whitespace and
        /// thousands separators are allowed. Other types, such as byte or ulong, are not recognised
        /// and are compared as strings.
        /// </summary>
        private static bool TryNum(object v, out double d)
        {
            switch (v)
            {
                case double dbl: d = dbl; return true;
                case float flt: d = flt; return true;
                case int i: d = i; return true;
                case long l: d = l; return true;
                case short s: d = s; return true;
                case decimal m: d = (double)m; return true;
                case string str when double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed):
                    d = parsed;
                    return true;
            }
            d = 0d;
            return false;
        }
    }
}
