/*
 * Serialises a sequence of features into one KML document string. Write walks the features once
 * and builds one Placemark per feature with a name, ExtendedData and geometry. GeometryToKml
 * converts geometry recursively, handing polygons to PolygonToKml, and every coordinate string
 * goes through Coord.
 */
using System.Globalization;
using System.Xml.Linq;

namespace MapSystem.Ogc.Ows;
using MapSystem.Core.Catalog;
using MapSystem.DataStores.Abstractions;
using NetTopologySuite.Geometries;

/// <summary>
/// KML 2.2 output: one Placemark per
/// feature with attributes as ExtendedData, geometry as Point / LineString /
/// Polygon / MultiGeometry (other geometry types map to MultiGeometry).
/// </summary>
public static class KmlWriter
{
    private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";

    public static string Write(string layerId, IEnumerable<FeatureRecord> features)
    {
        var doc = new XElement(Kml + "Document", new XElement(Kml + "name", layerId));

        // The counter advances only for features without an Id. It supplies their Placemark id
        // suffix and name fallback.
        var n = 0;
        foreach (var f in features)
        {
            // For example, layer "roads" with a first id-less feature gives id "roads.1".
            var pm = new XElement(Kml + "Placemark", new XAttribute("id", $"{layerId}.{f.Id ?? (++n).ToString()}"));
            // The name is the first non-null attribute value in dictionary enumeration order. The
            // fallbacks are the feature Id and then the counter.
            var name = f.Attributes.Values.FirstOrDefault(v => v is not null)?.ToString();
            pm.Add(new XElement(Kml + "name", name ?? f.Id ?? n.ToString()));

            if (f.Attributes.Count > 0)
            {
                var ext = new XElement(Kml + "ExtendedData");
                foreach (var (k, v) in f.Attributes)
                {
                    // Null attributes are skipped, but the ExtendedData element is still added
                    // even when every value is null.
                    if (v is null) continue;
                    ext.Add(new XElement(Kml + "Data",
                        new XAttribute("name", k),
                        new XElement(Kml + "value", v.ToString())));
                }
                pm.Add(ext);
            }

            if (f.Geometry is not null)
                pm.Add(GeometryToKml(f.Geometry));

            doc.Add(pm);
        }

        var root = new XElement(Kml + "kml", doc);
        // The declaration is prepended by hand because the XDocument string conversion does not
        // emit one.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine +
               new XDocument(root);
    }

    /// <summary>
    /// In NetTopologySuite, LinearRing derives from LineString and matches that arm. Collections
    /// recurse through their parts, so nested collections become nested MultiGeometry elements.
    /// </summary>
    public static XElement GeometryToKml(Geometry g) => g switch
    {
        Point p        => new XElement(Kml + "Point", new XElement(Kml + "coordinates", Coord(p.Coordinate))),
        LineString ls  => new XElement(Kml + "LineString", new XElement(Kml + "coordinates", CoordList(ls.Coordinates))),
        Polygon poly   => PolygonToKml(poly),
        _              => new XElement(Kml + "MultiGeometry",
                              Enumerable.Range(0, g.NumGeometries)
                                  .Select(i => GeometryToKml(g.GetGeometryN(i)))),
    };

    private static XElement PolygonToKml(Polygon poly)
    {
        var outer = new XElement(Kml + "Polygon",
            new XElement(Kml + "outerBoundaryIs",
                new XElement(Kml + "LinearRing",
                    new XElement(Kml + "coordinates", CoordList(poly.ExteriorRing.Coordinates)))));
        // Each interior ring becomes its own innerBoundaryIs element, in ring order.
        foreach (var inner in poly.InteriorRings)
            outer.Add(new XElement(Kml + "innerBoundaryIs",
                new XElement(Kml + "LinearRing",
                    new XElement(Kml + "coordinates", CoordList(inner.Coordinates)))));
        return outer;
    }

    /// <summary>
    /// Only X and Y are written, so Z is dropped. The invariant culture keeps the dot as the
    /// decimal separator, as in "29.5,41".
    /// </summary>
    private static string Coord(Coordinate c) =>
        $"{c.X.ToString(CultureInfo.InvariantCulture)},{c.Y.ToString(CultureInfo.InvariantCulture)}";

    private static string CoordList(Coordinate[] coords) =>
        string.Join(' ', coords.Select(Coord));
}
