using System.Globalization;
using System.Text;
using System.Xml.Linq;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Security;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Projection;
using Microsoft.AspNetCore.Http;
using NetTopologySuite.Geometries;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// <para><b>WFS‑T feature editing</b> — the minimal transactional core. An ISO
/// 19142 <c>Transaction</c> document carrying <c>Insert</c>, <c>Update</c>
/// and <c>Delete</c> operations, applied to a
/// <see cref="IWritableDataStore"/>. Authentication is an Editor/Admin session or
/// HTTP Basic verified via <see cref="IUserService"/>. New geometries are
/// reprojected into the layer's SRID before they are stored.</para>
/// </summary>
public static class WfsTransaction
{
    /// <summary>Parses a Transaction document into operations (pure + unit‑testable).</summary>
    public static List<WfsTxOp> Parse(string xml)
    {
        // XmlException from malformed markup is caught by HandleAsync together with
        // FormatException.
        var root = XDocument.Parse(xml).Root ?? throw new FormatException("Empty document.");
        if (!root.Name.LocalName.Equals("Transaction", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("The root element must be wfs:Transaction.");

        var ops = new List<WfsTxOp>();
        // Unknown top-level elements such as Replace or Native are skipped silently.
        foreach (var el in root.Elements())
        {
            switch (el.Name.LocalName)
            {
                case "Insert":
                    // Each child of an Insert is one feature, and its element name is the type
                    // name, qualified as ws:layer when the element is in a workspace's namespace.
                    foreach (var feature in el.Elements())
                    {
                        var (attrs, geom) = ParseFeature(feature);
                        var ws = WfsNamespaces.WorkspaceOf(feature.Name.NamespaceName);
                        ops.Add(new WfsTxInsert(ws is { Length: > 0 } ? ws + ":" + feature.Name.LocalName : feature.Name.LocalName, attrs, geom));
                    }
                    break;
                case "Update":
                {
                    // typeName is the WFS 1.1 attribute and typeNames the 2.0 one. When both are
                    // missing the name is empty, which fails layer resolution later.
                    var type = el.Attribute("typeName")?.Value
                               ?? el.Attribute("typeNames")?.Value ?? "";
                    var name = WfsNamespaces.ResolveTypeName(type, el);
                    // 1.1 nests Property/Name/Value; 2.0 uses Property/ValueReference/Value.
                    var attrs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    Geometry? geom = null;
                    foreach (var prop in el.Elements().Where(e => e.Name.LocalName == "Property"))
                    {
                        var vref = prop.Elements().FirstOrDefault(e =>
                            e.Name.LocalName is "ValueReference" or "Name")?.Value.Trim();
                        var valueEl = prop.Elements().FirstOrDefault(e => e.Name.LocalName == "Value");
                        if (string.IsNullOrEmpty(vref)) continue;
                        vref = StripPrefix(vref);
                        // A property whose value is an embedded GML geometry becomes
                        // the replacement geometry (not an attribute).
                        var gml = valueEl?.Elements().FirstOrDefault();
                        // A Value whose first child parses as GML replaces the geometry; a later
                        // geometry property overrides an earlier one. Anything else is stored as
                        // the element's text, including null when Value is absent.
                        if (gml is not null && TryParseGmlGeometry(gml, out var g)) geom = g;
                        else attrs[vref] = valueEl?.Value;
                    }
                    // An Update without a feature id in its filter is skipped.
                    var fid = ExtractFid(el);
                    // An Update or Delete without an id produces no operation, so it is neither
                    // applied nor counted.
                    if (fid is not null) ops.Add(new WfsTxUpdate(name, fid, attrs, geom));
                }
                    break;
                case "Delete":
                {
                    var type = el.Attribute("typeName")?.Value
                               ?? el.Attribute("typeNames")?.Value ?? "";
                    if (ExtractFid(el) is { } fid)
                        ops.Add(new WfsTxDelete(WfsNamespaces.ResolveTypeName(type, el), fid));
                }
                    break;
            }
        }
        return ops;
    }

    // A wfs:Insert feature is a plain property element per column, a GML geometry
    // as either a direct child or a property value.
    private static (Dictionary<string, object?>, Geometry?) ParseFeature(XElement feature)
    {
        var attrs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        Geometry? geom = null;
        foreach (var prop in feature.Elements())
        {
            var first = prop.Elements().FirstOrDefault();
            // The nested form is tried first, because a property element that wraps GML is not
            // itself a geometry name. The last geometry found in a feature wins.
            if (first is not null && TryParseGmlGeometry(first, out var g))
                geom = g;                                   // GML nested inside the property
            else if (TryParseGmlGeometry(prop, out g))
                geom = g;                                   // the property element itself is GML
            else
                attrs[StripPrefix(prop.Name.LocalName)] = prop.Value;
        }
        return (attrs, geom);
    }

    // Pulls the feature id out of a Delete/Update op's <Filter>: the first Id
    // filter element (ResourceId rid / FeatureId fid / GmlObjectId id), with a
    // "<layer>." qualifier stripped, or else the Literal of a PropertyIsEqualTo.
    // Returns null when the operation has no Filter or no id in it.
    private static string? ExtractFid(XElement opEl)
    {
        var filter = opEl.Elements().FirstOrDefault(e => e.Name.LocalName == "Filter");
        if (filter is null) return null;
        var idEl = filter.Descendants().FirstOrDefault(e => e.Name.LocalName is
            "ResourceId" or "FeatureId" or "GmlObjectId");
        var rid = idEl?.Attribute("rid")?.Value
                  ?? idEl?.Attribute("fid")?.Value
                  ?? idEl?.Attribute("id")?.Value;
        // A non-blank Id attribute wins over any PropertyIsEqualTo. The Literal fallback ignores
        // which property is compared.
        if (!string.IsNullOrWhiteSpace(rid))
        {
            // "<layer>.<id>" qualifies the id by collection.
            var lastDot = rid.LastIndexOf('.');
            // Only the text after the last dot is kept: "roads.42" gives "42" and "a.b.7" gives
            // "7", so an id that itself contains a dot loses its leading part.
            return lastDot >= 0 ? rid[(lastDot + 1)..] : rid;
        }
        var propertyIsEqualTo = filter.Descendants().FirstOrDefault(e => e.Name.LocalName == "PropertyIsEqualTo");
        if (propertyIsEqualTo is null) return null;
        return propertyIsEqualTo.Elements().FirstOrDefault(e => e.Name.LocalName == "Literal")?.Value.Trim();
    }

    private static string StripPrefix(string s)
    {
        var i = s.LastIndexOf(':');
        return i < 0 ? s : s[(i + 1)..];
    }

    /// <summary>
    /// Parses one GML geometry element (GML 3.1.1/3.2) into a NetTopologySuite
    /// geometry, in EPSG:4326 lon/lat (urn‑form 4326/4258 lat/lon inputs are
    /// swapped to match). Handles Point/LineString/Polygon/Curve/Surface and
    /// the Multi* variants; returns false for anything else so the caller can
    /// degrade gracefully rather than fail the whole edit. Used by WFS-T Insert
    /// and Update value elements.
    /// </summary>
    public static bool TryParseGmlGeometry(XElement el, out Geometry geometry)
    {
        // geometry must be assigned on every path; Point.Empty is what false leaves behind.
        geometry = Point.Empty;
        (var srid, var swap) = SrsOf(el);
        try
        {
            Geometry? g = el.Name.LocalName switch
            {
                "Point" => ParsePoint(el, swap),
                "LineString" or "Curve" => ParseLine(el, swap),
                "Polygon" or "Surface" => ParsePolygon(el, swap),
                "MultiPoint" => Multi(el, "Point", e => ParsePoint(e, swap),
                    gs => Gf.CreateMultiPoint(gs.Cast<Point>().ToArray())),
                "MultiLineString" or "MultiCurve" => Multi(el, "LineString", e => ParseLine(e, swap),
                    gs => Gf.CreateMultiLineString(gs.Cast<LineString>().ToArray())),
                "MultiPolygon" or "MultiSurface" => Multi(el, "Polygon", e => ParsePolygon(e, swap),
                    gs => Gf.CreateMultiPolygon(gs.Cast<Polygon>().ToArray())),
                _ => null,
            };
            // Empty geometries count as unparsed, so the caller stores the element as an attribute
            // instead.
            if (g is null || g.IsEmpty) return false;
            // Parsed geometries are normalised to WGS84 here and reprojected again per layer in
            // Reproject, so every geometry passes through 4326. An SRID that the registry does not
            // know is kept with its coordinates untouched and treated as 4326 from then on.
            if (srid != 4326)
            {
                var wkt = CrsRegistry.WktForEpsg(srid);                // reproject to WGS84
                if (wkt is not null)
                    CoordinateTransformer.TransformInPlace(g, wkt, CoordinateTransformer.Wgs84Wkt);
            }
            geometry = g;
            return true;
        }
        catch (FormatException) { return false; }
    }

    // Takes the srsName of the element or its nearest ancestor that has one; the
    // SRID is the last numeric token above 1000 (default 4326). A urn-form name
    // for EPSG 4326/4258 is lat/lon, so its axes are swapped into X=lon,Y=lat.
    private static (int srid, bool swap) SrsOf(XElement el)
    {
        var srs = el.AncestorsAndSelf().Select(e => e.Attribute("srsName")?.Value)
                    .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "";
        var srid = 4326;
        // The SRID is the last ':' or '/' token that parses as an integer above 1000, so
        // "urn:ogc:def:crs:EPSG::3857" gives 3857 and a version token such as "1.3" or "0" is
        // passed over. With no srsName anywhere up the tree, the SRID stays 4326.
        var token = srs.Split(':', '/').LastOrDefault(p => int.TryParse(p, out var c) && c > 1000);
        if (token is not null) srid = int.Parse(token);
        // Only urn-form names swap axes. "urn:ogc:def:crs:EPSG::4326" gives (4326, true), while
        // "EPSG:4326" and ".../EPSG/0/4326" give (4326, false) and are read as lon/lat.
        bool swap = srs.Contains("urn", StringComparison.OrdinalIgnoreCase) && (srid is 4258 or 4326);
        return (srid, swap);
    }

    private static double[] Nums(string text) => text
        .Split([' ', ',', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries)
        .Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();

    // Coordinates from a posList/coordinates or pos elements, swapping lat/lon → lon,lat if asked.
    private static Coordinate[] Coords(XElement container, bool swap)
    {
        var list = container.Descendants().FirstOrDefault(e => e.Name.LocalName is "posList" or "coordinates");
        IEnumerable<double> nums;
        if (list is not null) nums = Nums(list.Value);
        else
        {
            var posEl = container.Descendants().Where(e => e.Name.LocalName == "pos").ToList();
            if (posEl.Count == 0) throw new FormatException("no coordinates");
            // Each pos contributes its numbers in document order, so several pos elements form one
            // coordinate sequence.
            nums = posEl.SelectMany(p => Nums(p.Value));
        }

        var v = nums.ToArray();
        // Numbers are taken in pairs and any odd trailing value is dropped: five numbers give two
        // coordinates. Only 2D coordinates are read, so 3D posLists are misaligned.
        var cs = new Coordinate[v.Length / 2];
        for (int i = 0; i < cs.Length; i++)
            cs[i] = swap ? new Coordinate(v[i * 2 + 1], v[i * 2]) : new Coordinate(v[i * 2], v[i * 2 + 1]);
        return cs;
    }

    /// <summary>
    /// A Point uses only its first coordinate.
    /// </summary>
    private static Point ParsePoint(XElement el, bool swap) =>
        Gf.CreatePoint(Coords(el, swap)[0]);

    private static LineString ParseLine(XElement el, bool swap) =>
        Gf.CreateLineString(Coords(el, swap));

    private static Polygon ParsePolygon(XElement el, bool swap)
    {
        var ext = el.Descendants().FirstOrDefault(e => e.Name.LocalName is "exterior" or "outerBoundaryIs")
                  ?? throw new FormatException("no exterior ring");
        var shell = ParseRing(ext, swap);
        var holes = el.Descendants()
                     .Where(e => e.Name.LocalName is "interior" or "innerBoundaryIs")
                     .Select(h => ParseRing(h, swap)).ToArray();
        // Interiors are searched among all descendants, so exterior and interior rings are read
        // from any depth.
        return Gf.CreatePolygon(shell, holes);
    }

    internal static LinearRing ParseRing(XElement container, bool swap)
    {
        var cs = Coords(container, swap).ToList();
        // A ring whose last coordinate differs from its first gets a copy of the first appended,
        // so GML that leaves rings open still builds a LinearRing. The copy keeps the closing
        // point from sharing an instance with the first.
        if (cs.Count > 0 && !cs[0].Equals2D(cs[^1])) cs.Add(cs[0].Copy()); // close the ring
        return new LinearRing(cs.ToArray());
    }

    private static Geometry Multi(XElement el, string member,
        Func<XElement, Geometry> parse, Func<List<Geometry>, Geometry> build)
    {
        // Members are found among all descendants by local name, so nested wrappers such as
        // pointMember or surfaceMember need no special handling.
        var list = el.Descendants()
            .Where(e => e.Name.LocalName == member)
            .Select(parse).ToList();
        if (list.Count == 0) throw new FormatException("empty multi-geometry");
        return build(list);
    }

    private static readonly GeometryFactory Gf = new();

    // ---- HTTP binding ------------------------------------------------------

    /// <summary>Applies a Transaction document. Authorization: a signed‑in Editor/Admin
    /// cookie session, or HTTP Basic. Returns a TransactionResponse,
    /// or a 401/400.</summary>
    public static async Task<IResult> HandleAsync(HttpContext ctx, ICatalog catalog,
        IDataStoreFactory factory, IUserService users, string? scope, CancellationToken ct)
    {
        string xml;
        using (var reader = new StreamReader(ctx.Request.Body))
            xml = await reader.ReadToEndAsync(ct);

        List<WfsTxOp> ops;
        try { ops = Parse(xml); }
        catch (Exception ex) when (ex is FormatException or System.Xml.XmlException)
        {
            return OwsException("InvalidRequest", "Transaction could not be parsed: " + ex.Message);
        }

        // Every type name is checked before authentication and before any edit, so an unknown
        // layer is reported without writing anything and without a credential prompt.
        foreach (var op in ops)
        {
            var scoped = OgcShared.ResolveScopedLayer(op.TypeName, scope);
            var resolved = scoped is null ? null : catalog.ResolveServable(scoped.Value.WorkspaceId, scoped.Value.LayerId, ServiceProtocols.Wfs);
            if (resolved is null || !resolved.Workspace.IsServiceEnabled(ServiceProtocols.Wfs))
                return OwsException("InvalidValue", "Unrecognized feature type: " + op.TypeName);
        }

        // Authorization comes after parsing and layer checks, so an unauthenticated client still
        // gets 400 for a malformed document or an unknown layer.
        if (!await IsAuthorizedAsync(ctx, users))
        {
            ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"MapSystem WFS-T\"";
            return Results.StatusCode(StatusCodes.Status401Unauthorized);
        }

        int inserted = 0, updated = 0, deleted = 0;
        var insertedIds = new List<string>();

        // Operations are applied one at a time in document order. On a failure, this method
        // returns 400 without undoing the operations already applied, and the summary is not sent.
        foreach (var op in ops)
        {
            // Layers are resolved again because only the names were kept from the first pass. The
            // checks repeat in case the catalog changed in between.
            var hit = OgcShared.ResolveScopedLayer(op.TypeName, scope);
            var resolved = hit is null ? null : catalog.ResolveServable(hit.Value.Item1, hit.Value.Item2, ServiceProtocols.Wfs);
            if (resolved is null || !resolved.Workspace.IsServiceEnabled(ServiceProtocols.Wfs))
                return OwsException("InvalidParameterValue", "Layer not found: " + op.TypeName);
            if (factory.Open(resolved.DataStore) is not IWritableDataStore writable || !writable.CanWrite(resolved.Layer))
                return OwsException("OperationNotSupported",
                    $"Layer '{op.TypeName}' is not writable (needs an SQL table with an identity column).");

            try
            {
                switch (op)
                {
                    case WfsTxInsert ins:
                        var rec = new FeatureRecord { Geometry = Reproject(ins.Geometry, resolved.Layer) };
                        foreach (var (k, v) in ins.Attributes) rec.Attributes[k] = v;
                        var newFid = await writable.InsertAsync(resolved.Layer, rec, ct);
                        inserted++;
                        // Layer-qualified id, as gml:id writes it, so the client can correlate to
                        // the collection it inserted into.
                        insertedIds.Add(hit!.Value.LayerId + "." + (newFid ?? "new"));
                        break;
                    case WfsTxUpdate upd:
                        // Update and delete add the store's affected-row count, so an id that
                        // matches nothing adds 0 rather than failing.
                        updated += await writable.UpdateAsync(resolved.Layer, upd.Fid,
                            upd.Attributes, Reproject(upd.Geometry, resolved.Layer), ct);
                        break;
                    case WfsTxDelete del:
                        deleted += await writable.DeleteAsync(resolved.Layer, del.Fid, ct);
                        break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return OwsException("NoApplicableCode", $"Operation failed ({op.GetType().Name}): {ex.Message}");
            }
        }

        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<wfs:TransactionResponse xmlns:wfs=\"http://www.opengis.net/wfs/2.0\" " +
                      "xmlns:fes=\"http://www.opengis.net/fes/2.0\" version=\"2.0.0\">");
        sb.AppendLine("  <wfs:TransactionSummary>");
        sb.AppendLine($"    <wfs:totalInserted>{inserted}</wfs:totalInserted>");
        sb.AppendLine($"    <wfs:totalUpdated>{updated}</wfs:totalUpdated>");
        sb.AppendLine($"    <wfs:totalDeleted>{deleted}</wfs:totalDeleted>");
        sb.AppendLine("  </wfs:TransactionSummary>");
        // The new ids of inserted features are reported in the response body.
        if (insertedIds.Count > 0)
        {
            sb.AppendLine("  <wfs:InsertResults>");
            foreach (var id in insertedIds)
                sb.AppendLine($"    <wfs:Feature><fes:ResourceId rid=\"{System.Security.SecurityElement.Escape(id)}\"/></wfs:Feature>");
            sb.AppendLine("  </wfs:InsertResults>");
        }
        sb.AppendLine("</wfs:TransactionResponse>");
        return Results.Content(sb.ToString(), "application/xml");
    }

    /// <summary>Reprojects a geometry from 4326 into the layer's native SRID for
    /// storage. A layer already in 4326, or with a non-recognized SRID, is left
    /// untouched.</summary>
    private static Geometry Reproject(Geometry g, MapSystem.Core.Domain.LayerConfig layer)
    {
        // Updates carry no geometry when none was supplied; null passes through for the store to
        // interpret.
        if (g is null) return null!;
        if (layer.Srid == 4326) return g;
        var destWkt = CrsRegistry.WktForEpsg(layer.Srid);
        if (destWkt is null) return g;
        // The geometry is copied before transforming, so the parsed operation's geometry stays in
        // 4326.
        var h = g.Copy();
        CoordinateTransformer.TransformInPlace(h, CoordinateTransformer.Wgs84Wkt, destWkt);
        return h;
    }

    /// <summary>Whether this request advertises WFS-T — an Editor/Admin cookie
    /// session or a Basic header (even a malformed one). Decided from the
    /// request alone, without checking the credentials.</summary>
    internal static bool MayAdvertise(HttpContext ctx)
    {
        // Only the header prefix is checked here; the credentials are validated in
        // IsAuthorizedAsync.
        if (ctx.User.Identity?.IsAuthenticated ?? false)
            if (ctx.User.IsInRole("Admin") || ctx.User.IsInRole("Editor")) return true;
        return ctx.Request.Headers.Authorization.ToString()
                  .StartsWith("Basic ", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<bool> IsAuthorizedAsync(HttpContext ctx, IUserService users)
    {
        if (ctx.User.Identity?.IsAuthenticated == true &&
            (ctx.User.IsInRole("Admin") || ctx.User.IsInRole("Editor"))) return true;
        var header = ctx.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The text after "Basic " is base64 of "user:password" and is split at the first
                // colon, so a password may contain colons but a user name may not. An empty user
                // name is rejected because colon must be above 0.
                var raw = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
                var colon = raw.IndexOf(':');
                if (colon > 0)
                {
                    var user = await users.ValidateAsync(raw[..colon], raw[(colon + 1)..]);
                    if (user is not null && user.Role is "Admin" or "Editor") return true;
                }
            }
            catch (FormatException) { /* malformed base64 */ }
        }
        return false;
    }

    private static IResult OwsException(string code, string message) =>
        Results.Content(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
            "<ows:ExceptionReport xmlns:ows=\"http://www.opengis.net/ows/1.1\" version=\"2.0.0\">" +
            $"<ows:Exception exceptionCode=\"{code}\"><ows:ExceptionText>{System.Security.SecurityElement.Escape(message)}</ows:ExceptionText>" +
            "</ows:Exception>" +
            "</ows:ExceptionReport>", "text/xml", statusCode: StatusCodes.Status400BadRequest);
}
