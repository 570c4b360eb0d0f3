using System;
using System.Collections.Concurrent;
using NetTopologySuite.Geometries;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace MapSystem.DataStores.Projection;

// Reprojects geometries between CRSs because all the datasources share one map and one coordinate space with no graphics transformation: geometry has to be
// delivered in the map's CRS.
public static class CoordinateTransformer
{
    // WKT for EPSG:4326
    public const string Wgs84Wkt =
        "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433],AUTHORITY[\"EPSG\",\"4326\"]]";

    // WKT for EPSG:3857 (WGS 84 / Pseudo-Mercator)
    public const string WebMercatorWkt =
        "PROJCS[\"WGS 84 / Pseudo-Mercator\",GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Popular Visualisation Pseudo-Mercator\"],PARAMETER[\"central_meridian\",0],PARAMETER[\"scale_factor\",1],PARAMETER[\"false_easting\",0],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"3857\"]]";

    // A standard WKT for a well-known map CRS, so a geometry can be brought into the tile scheme whatever was stored. Null for an unknown SRID (no reprojection).
    // 102100/900913 are the legacy ESRI aliases of 3857
    public static string TargetWkt(int srid) => srid switch
    {
        4326 => Wgs84Wkt,
        3857 or 102100 or 900913 => WebMercatorWkt,
        _ => null
    };

    private static readonly CoordinateSystemFactory CsFactory = new();
    private static readonly CoordinateTransformationFactory CtFactory = new();

    // Keyed by source and target WKT; the math transform is immutable so it is shared across threads.
    private static readonly ConcurrentDictionary<string, MathTransform> Cache = new();

    /// <summary>
    /// A loose text match, so any geographic WKT that names WGS 84 or carries 4326 anywhere counts
    /// as WGS84 and is skipped by ToWgs84InPlace. A projected WKT (PROJCS) never counts, though it
    /// embeds its WGS 84 GEOGCS.
    /// </summary>
    public static bool IsWgs84(string wkt) =>
        !string.IsNullOrWhiteSpace(wkt) &&
        wkt.Contains("GEOGCS", StringComparison.OrdinalIgnoreCase) &&
        !wkt.Contains("PROJCS", StringComparison.OrdinalIgnoreCase) &&
        (wkt.Contains("WGS 84", StringComparison.OrdinalIgnoreCase) ||
         wkt.Contains("WGS_1984", StringComparison.OrdinalIgnoreCase) ||
         wkt.Contains("4326"));

    // Reprojects the geometry in place from sourceWkt to WGS84. Does nothing if the source is unknown or already WGS84.
    // On transform failure the data is left unchanged rather than throwing.
    public static void ToWgs84InPlace(Geometry geometry, string sourceWkt)
    {
        if (string.IsNullOrWhiteSpace(sourceWkt) || IsWgs84(sourceWkt))
            return;

        var mt = GetTransform(sourceWkt, Wgs84Wkt);
        if (mt is null)
            return;

        geometry.Apply(new TransformFilter(mt));
    }

    // Reprojects the geometry in place from sourceWkt into targetWkt. Does nothing when either side is unknown or they match; leaves data unchanged on a transform failure.
    public static void TransformInPlace(Geometry geometry, string sourceWkt, string targetWkt)
    {
        if (string.IsNullOrWhiteSpace(sourceWkt) || string.IsNullOrWhiteSpace(targetWkt))
            return;
        // Only an exact text match is skipped; two different WKT strings for the same CRS still go
        // through a transform.
        if (string.Equals(sourceWkt, targetWkt, StringComparison.Ordinal))
            return;

        var mt = GetTransform(sourceWkt, targetWkt);
        if (mt is null)
            return;

        geometry.Apply(new TransformFilter(mt));
    }

    // Transforms a single coordinate point, reusing the shared WKT transform cache. Returns false when either SRID is unknown or the transform cannot be built (leaves the outputs untouched)
    public static bool TryTransformPoint(double x, double y, string srcWkt, string dstWkt, out double ox, out double oy)
    {
        // The outputs are set to the input first, so on a false return the caller sees the
        // original point.
        ox = x;
        oy = y;

        if (string.IsNullOrWhiteSpace(srcWkt) || string.IsNullOrWhiteSpace(dstWkt))
            return false;

        // Identical WKT text needs no transform; the input is returned as the result.
        if (string.Equals(srcWkt, dstWkt, StringComparison.Ordinal))
            return true;

        var mt = GetTransform(srcWkt, dstWkt);
        if (mt is null)
            return false;

        // Only X and Y are transformed; any Z or M values in a sequence are left as they were.
        var (tx, ty) = mt.Transform(x, y);
        ox = tx;
        oy = ty;
        return true;
    }

    private static MathTransform GetTransform(string srcWkt, string dstWkt)
    {
        var key = srcWkt + "\u0001" + dstWkt;
        if (Cache.TryGetValue(key, out var cached))
            return cached;

        try
        {
            CoordinateSystem src = CsFactory.CreateFromWkt(srcWkt);
            CoordinateSystem dst = CsFactory.CreateFromWkt(dstWkt);
            var mt = CtFactory.CreateFromCoordinateSystems(src, dst).MathTransform;
            // Two threads may build the same transform at once; the last write wins, and either
            // result is equivalent.
            Cache[key] = mt;
            return mt;
        }
        catch
        {
            // A WKT that cannot be parsed or paired is not cached, so every later call for it
            // retries the parse.
            return null;
        }
    }

    private sealed class TransformFilter(MathTransform mt) : ICoordinateSequenceFilter
    {
        /// <summary>
        /// Never stops early: every coordinate of every sequence is visited.
        /// </summary>
        public bool Done => false;
        /// <summary>
        /// Always reports a change so NetTopologySuite recomputes the geometry's cached envelope
        /// after the coordinates move.
        /// </summary>
        public bool GeometryChanged => true;

        public void Filter(CoordinateSequence seq, int i)
        {
            var (x, y) = mt.Transform(seq.GetX(i), seq.GetY(i));
            seq.SetX(i, x);
            seq.SetY(i, y);
        }
    }
}
