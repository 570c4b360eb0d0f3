using System.Globalization;
using System.Xml.Linq;
using MapSystem.DataStores.Abstractions;
using NetTopologySuite.Geometries;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// Writes a WFS 2.0 FeatureCollection for a layer's rows. The caller supplies the
/// feature-type name (the per-workspace namespace's local name). Attribute values are
/// emitted by their sanitized column name; geometry is GML 3.2 (gml:Point/pos,
/// gml:LineString/posList, gml:Polygon, gml:MultiGeometry) rendered in the requested CRS —
/// see GeometryToGml.
/// </summary>
public static class GmlWriter
{
    private static readonly XNamespace Gml = "http://www.opengis.net/gml/3.2";
    private static readonly XNamespace Wfs = "http://www.opengis.net/wfs/2.0";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>
    /// Write a multi-member WFS 2.0 FeatureCollection. <c>timeStamp</c> is always emitted;
    /// <c>numberReturned</c> is the member count; <c>numberMatched</c> is the given total
    /// (e.g. "unknown"), defaulting to the member count.
    /// </summary>
    public static string Write(string workspaceId, string layerId,
        IEnumerable<FeatureRecord> features, int srid = 4326, string? schemaLocation = null,
        string? numberMatched = null, string? next = null, string? previous = null)
    {
        XNamespace ms = WfsNamespaces.Feature(workspaceId);
        // Materialised once so the count attributes and the member loop see the same rows without
        // enumerating the source twice.
        var list = features as ICollection<FeatureRecord> ?? features.ToList();
        var root = new XElement(Wfs + "FeatureCollection",
            new XAttribute(XNamespace.Xmlns + "wfs", Wfs),
            new XAttribute(XNamespace.Xmlns + "gml", Gml),
            new XAttribute(XNamespace.Xmlns + workspaceId, ms),
            new XAttribute("numberReturned", list.Count),
            new XAttribute("numberMatched", numberMatched ?? list.Count.ToString(CultureInfo.InvariantCulture)),
            new XAttribute("timeStamp", DateTimeOffset.UtcNow.ToString("o")));
        AddSchemaLocation(root, schemaLocation);
        if (next is not null) { root.Add(new XAttribute("next", next)); }
        if (previous is not null) { root.Add(new XAttribute("previous", previous)); }
        foreach (var f in list)
        {
            root.Add(new XElement(Wfs + "member", Feature(ms, layerId, f, srid)));
        }
        var doc = new XDocument(root);
        // The declaration is prepended by hand because converting an XDocument to a string omits
        // it.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + doc;
    }

    /// <summary>
    /// The GML feature id: the layer id, a dot and the record id ("unknown" when the record has none).
    /// </summary>
    public static string FeatureId(string layerId, FeatureRecord f) => layerId + "." + (f.Id ?? "unknown");

    /// <summary>Write a single feature document (for GetFeatureById).</summary>
    public static string WriteSingleFeature(string workspaceId, string layerId, FeatureRecord f, int srid = 4326, string? schemaLocation = null)
    {
        XNamespace ms = WfsNamespaces.Feature(workspaceId);
        var member = Feature(ms, layerId, f, srid);
        // The single feature is the document root, so it must declare the gml and workspace
        // prefixes itself.
        member.Add(new XAttribute(XNamespace.Xmlns + "gml", Gml));
        member.Add(new XAttribute(XNamespace.Xmlns + workspaceId, ms));
        AddSchemaLocation(member, schemaLocation);
        var doc = new XDocument(member);
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + doc;
    }

    private static void AddSchemaLocation(XElement root, string? schemaLocation)
    {
        if (string.IsNullOrWhiteSpace(schemaLocation)) return;
        root.Add(new XAttribute(XNamespace.Xmlns + "xsi", Xsi));
        root.Add(new XAttribute(Xsi + "schemaLocation", schemaLocation));
    }

    /// <summary>Render one feature as an &lt;ms:&lt;layerId&gt;&gt; feature node (shared by Write and WriteSingleFeature).</summary>
    private static XElement Feature(XNamespace ms, string layerId, FeatureRecord f, int srid)
    {
        // gml:id is layerId.recordId, e.g. layer "roads" and id 7 give "roads.7".
        var el = new XElement(ms + layerId, new XAttribute(Gml + "id", FeatureId(layerId, f)));
        foreach (var (key, val) in f.Attributes)
        {
            // Null attribute values are omitted entirely rather than written as empty elements.
            if (val == null) continue;
            el.Add(new XElement(ms + Sanitize(key), val.ToString()));
        }
        if (f.Geometry is not null)
        {
            el.Add(new XElement(ms + "geometry", GeometryToGml(f.Geometry, srid)));
        }
        return el;
    }

    /// <summary>
    /// Sanitizes an attribute column name into a safe XML element local name: maps characters that
    /// are not letters/digits to underscores AND prepends an underscore when the result is empty or
    /// would start with a digit (XML names cannot begin with a digit).
    /// </summary>
    private static string Sanitize(string name)
    {
        var s = new string(name.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        // Example: "2nd name" becomes "_2nd_name" and an empty name becomes "_"; distinct columns
        // may collapse to the same element name.
        return s.Length == 0 || char.IsDigit(s[0]) ? "_" + s : s;
    }

    /// <summary>
    /// Render a geometry (GML 3.2) as a fragment for a WFS 2.0 feature member:
    /// gml:Point/pos, gml:LineString/posList, gml:Polygon/{exterior,interior}/gml:LinearRing/gml:posList,
    /// wrapped in gml:MultiGeometry/gml:geometryMember for multi-part and mixed geometries.
    /// For EPSG:4258, 4269 and 4326 coordinates are emitted latitude,longitude;
    /// any other CRS (e.g. EPSG:3857) is emitted easting,northing.
    /// </summary>
    public static XElement GeometryToGml(Geometry g, int srid)
    {
        var srs = new XAttribute("srsName", $"urn:ogc:def:crs:EPSG::{srid}");
        // Only these three EPSG codes swap axes; every other srid is written x then y.
        bool latLon = srid is 4258 or 4269 or 4326;
        switch (g)
        {
            case Point p:
                return new XElement(Gml + "Point", srs, new XElement(Gml + "pos", Pos(p.Coordinate, latLon)));
            case LineString ls:
                return new XElement(Gml + "LineString", srs, new XElement(Gml + "posList", PosList(ls.Coordinates, latLon)));
            case Polygon poly:
                return PolygonToGml(poly, srs, latLon);
            default:
                // MultiPoint / MultiLineString / MultiPolygon / GeometryCollection — multi-part and
                // mixed geometries.
                return new XElement(Gml + "MultiGeometry", srs,
                    Enumerable.Range(0, g.NumGeometries).Select(i => new XElement(Gml + "geometryMember", GeometryToGml(g.GetGeometryN(i), srid))));
        }
    }

    /// <summary>Render a polygon as gml:Polygon/{gml:exterior,gml:interior} gml:LinearRing/gml:posList lines.</summary>
    private static XElement PolygonToGml(Polygon poly, XAttribute srs, bool latLon)
    {
        var el = new XElement(Gml + "Polygon", srs,
            new XElement(Gml + "exterior", new XElement(Gml + "LinearRing", new XElement(Gml + "posList", PosList(poly.ExteriorRing.Coordinates, latLon)))));
        foreach (var interior in poly.InteriorRings)
        {
            el.Add(new XElement(Gml + "interior", new XElement(Gml + "LinearRing", new XElement(Gml + "posList", PosList(interior.Coordinates, latLon)))));
        }
        return el;
    }

    /// <summary>Render one coordinate as a GML gml:pos value: lat lon (axis order) for geographic CRS, easting northing otherwise.</summary>
    private static string Pos(Coordinate c, bool latLon) =>
        string.Create(CultureInfo.InvariantCulture, $"{(latLon ? c.Y : c.X)} {(latLon ? c.X : c.Y)}");

    /// <summary>Render a coordinate list as a GML gml:posList value per <see cref="Pos"/>'s axis-order rule.</summary>
    private static string PosList(Coordinate[] coords, bool latLon) => string.Join(' ', coords.Select(c => Pos(c, latLon)));
}
