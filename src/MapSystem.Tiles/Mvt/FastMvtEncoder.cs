/*
 * Encodes one Mapbox Vector Tile layer for tile z/x/y from a collection of feature records and
 * returns the tile bytes. Encode projects each feature's lon/lat geometry into tile units and lets
 * EncodeGeometry clip and command-encode it, with EncodeLines and EncodePolygons keeping one delta
 * cursor per feature. It then builds per-feature tag pairs that point into key and value tables
 * shared by every feature of the call. Each feature body is buffered as a byte array so its length
 * prefix can be written before it when the layer, and then the tile wrapper, are assembled. It
 * returns an empty array when nothing survives.
 */
using MapSystem.DataStores.Abstractions;
using NetTopologySuite.Geometries;

namespace MapSystem.Tiles.Mvt;

/// <summary>
/// Fast single-pass MVT (Mapbox Vector Tile) encoder for one layer.
///
/// Each line and polygon ring is clipped to the buffered tile square first
/// (Liang–Barsky for segments, Sutherland–Hodgman for rings). The total vertex count
/// is therefore bounded by the tile's content rather than by the polygon's complexity.
///
/// Scope: one layer per tile, geometry in tile space (default extent 4096), attributes emitted as a
/// flat key/value table with each distinct attribute VALUE stored once and shared across
/// features.
/// </summary>
public static class FastMvtEncoder
{
    /// <summary>
    /// Web-mercator x and y both run from -R to R, so the world is a square with side 2R that each
    /// zoom level divides into 2^z tiles per axis.
    /// </summary>
    private const double R = 6378137.0 * Math.PI; // web-mercator earth circumference half

    // Clip margin around the tile, in tile units.
    private const int Buffer = 256;

    public static byte[] Encode(string layerName, IReadOnlyCollection<FeatureRecord> features, int z, int x, int y, uint extent = 4096)
    {
        // No input features gives an empty byte array, not a tile holding an empty layer.
        if (features.Count == 0)
            return Array.Empty<byte>();

        // Worked example: z=1, x=0, y=0 gives n=2 and tileSize=R, so minX=-R and maxY=R. That is
        // the north-west quarter, and its top-left corner is tile coordinate (0,0).
        long n = 1L << z;
        double tileSize = (2 * R) / n;
        double minX = -R + x * tileSize;
        double maxY =  R - y * tileSize;

        // Key/value dedupe tables.
        var keys = new List<string>();
        // Keys are compared by ordinal, so names that differ only in case get separate entries.
        var keyIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var values = new List<byte[]>();
        // Values are keyed by a type code and a normalized value, so an int 5 and a long 5 share
        // one encoded entry.
        var valueIndex = new Dictionary<(byte Type, object Key), int>();

        var layerBodies = new List<byte[]>(features.Count);
        // The clip window is the tile widened by Buffer on each side, e.g. [-256, 4352] for extent
        // 4096.
        double lo = -Buffer, hi = extent + Buffer;

        // Reused scratch ring for polygon clipping.
        var ring = new List<(double X, double Y)>(64);
        // Both scratch lists are reused for every polygon ring of every feature, so their contents
        // are valid only inside one WriteRing call.
        var outRing = new List<(double X, double Y)>(64);

        foreach (var f in features)
        {
            if (f.Geometry is null || f.Geometry.IsEmpty) continue;

            // The type code is 1 for point, 2 for line and 3 for polygon, and is written as the
            // feature's type field.
            var (type, geomCmds) = EncodeGeometry(f.Geometry, extent, minX, maxY, tileSize, lo, hi, ring, outRing);
            // When the geometry is empty or entirely outside the window, the whole feature is
            // dropped and contributes no tags.
            if (geomCmds is null) continue; // fully clipped out / empty

            var feat = new List<byte>(geomCmds.Count + 32);

            // Attributes as (keyIndex,valueIndex) tag pairs referencing shared tables.
            var tags = new List<byte>((f.Attributes.Count * 4) + 8);
            foreach (var (k, v) in f.Attributes)
            {
                // Null attribute values emit no tag pair, so the key is absent on that feature.
                if (v is null) continue;
                WriteVarint(tags, (uint)KeyIndex(k, keys, keyIndex));
                WriteVarint(tags, (uint)ValueIndex(v, values, valueIndex));
            }

            // __lx / __ly: projected label-point position in tile coordinates.
            if (f.Attributes.Count > 0)
            {
                // A label point exists only for polygons and multipolygons, and only features that
                // have at least one attribute get one.
                if (LabelPoint(f.Geometry) is { } lp)
                {
                    var (px, py) = Project(lp.X, lp.Y, extent, minX, maxY, tileSize);
                    WriteVarint(tags, (uint)KeyIndex("__lx", keys, keyIndex));
                    // The label position is rounded to an integer and stored as an integer value;
                    // it is negative when the point lies left of or above the tile.
                    WriteVarint(tags, (uint)ValueIndex((long)Math.Round(px), values, valueIndex));
                    WriteVarint(tags, (uint)KeyIndex("__ly", keys, keyIndex));
                    WriteVarint(tags, (uint)ValueIndex((long)Math.Round(py), values, valueIndex));
                }
            }

            // Numeric ids go into the feature's `id` field (1); other ids become an `__id` attribute.
            if (f.Id is { Length: > 0 })
            {
                // Any id that parses as an unsigned 64-bit number is written as varint field 1
                // with wire type 0; any other non-empty id is stored as a string attribute.
                if (ulong.TryParse(f.Id, out var uid))
                {
                    WriteTag(feat, 1, 0);
                    WriteVarint(feat, uid);
                }
                else
                {
                    WriteVarint(tags, (uint)KeyIndex("__id", keys, keyIndex));
                    WriteVarint(tags, (uint)ValueIndex(f.Id, values, valueIndex));
                }
            }

            // The tags are written as one packed, length-delimited field 2 (tag byte 0x12),
            // followed by the byte count of the varints.
            if (tags.Count > 0)
            {
                WriteTag(feat, 2, 2);
                WriteVarint(feat, (uint)tags.Count);
                feat.AddRange(tags);
            }

            // Field 3 holds the geometry type and field 4 holds the packed command stream; both
            // are required for every emitted feature.
            WriteTag(feat, 3, 0); WriteVarint(feat, (uint)type);
            WriteTag(feat, 4, 2); WriteVarint(feat, (uint)geomCmds.Count);
            feat.AddRange(geomCmds);

            layerBodies.Add(feat.ToArray());
        }

        // Every feature may have been skipped or clipped away, and then no layer is produced.
        if (layerBodies.Count == 0)
            return Array.Empty<byte>();

        // Layer body.
        var layer = new List<byte>(layerBodies.Sum(b => b.Length) + values.Sum(v => v.Length) + Buffer);
        // The layer fields are written in the order version (15), name (1), features (2), keys
        // (3), values (4) and extent (5). Feature tags refer to keys and values by their position
        // in those tables, so list order must match the indexes handed out.
        WriteTag(layer, 15, 0); WriteVarint(layer, 2); // version = 2
        var nb = System.Text.Encoding.UTF8.GetBytes(layerName);
        WriteTag(layer, 1, 2); WriteVarint(layer, (uint)nb.Length); layer.AddRange(nb);
        foreach (var lb in layerBodies)
        {
            WriteTag(layer, 2, 2);
            WriteVarint(layer, (uint)lb.Length);
            layer.AddRange(lb);
        }
        foreach (var k in keys)
        {
            var kb = System.Text.Encoding.UTF8.GetBytes(k);
            WriteTag(layer, 3, 2); WriteVarint(layer, (uint)kb.Length); layer.AddRange(kb);
        }
        foreach (var v in values)
        {
            WriteTag(layer, 4, 2); WriteVarint(layer, (uint)v.Length); layer.AddRange(v);
        }
        WriteTag(layer, 5, 0); WriteVarint(layer, extent);

        // Tile: repeated `layers` (field 3).
        var tile = new List<byte>(layer.Count + 8);
        // The tile message holds a single layers entry (field 3), prefixed with the layer's byte
        // length.
        WriteTag(tile, 3, 2);
        WriteVarint(tile, (uint)layer.Count);
        tile.AddRange(layer);
        return tile.ToArray();
    }

    // ---------- geometry ----------

    private static (int Type, List<byte>? Cmds) EncodeGeometry(Geometry g, uint extent,
        double minX, double maxY, double tileSize, double lo, double hi, List<(double, double)> ring, List<(double, double)> outRing)
    {
        // In NTS, MultiPoint, MultiLineString and MultiPolygon derive from GeometryCollection, so
        // their cases must come before the GeometryCollection case or they would never match.
        switch (g)
        {
            case Point pt:
                {
                    var (px, py) = Project(pt.X, pt.Y, extent, minX, maxY, tileSize);
                    // A point outside the buffered window is dropped and not clamped.
                    if (px < lo || px > hi || py < lo || py > hi) return (1, null);
                    var cs = new List<byte>(8);
                    WriteVarint(cs, 9); // MoveTo(1), count 1
                    var ix = (int)Math.Round(px); var iy = (int)Math.Round(py);
                    WriteVarint(cs, ZigZag(ix));
                    WriteVarint(cs, ZigZag(iy));
                    return (1, cs);
                }

            case MultiPoint mp:
                {
                    var pts = new List<(int X, int Y)>(mp.NumGeometries);
                    for (int i = 0; i < mp.NumGeometries; i++)
                    {
                        var pt = (Point)mp.GetGeometryN(i);
                        var (px, py) = Project(pt.X, pt.Y, extent, minX, maxY, tileSize);
                        if (px >= lo && px <= hi && py >= lo && py <= hi)
                            pts.Add(((int)Math.Round(px), (int)Math.Round(py)));
                    }
                    if (pts.Count == 0) return (1, null);
                    var cs = new List<byte>(pts.Count * 4 + 4);
                    // The command integer is id | count<<3; for example, three points give 1 | 24
                    // = 25.
                    WriteVarint(cs, (uint)(1 + (pts.Count << 3)));
                    int cx = 0, cy = 0;
                    // Each coordinate is a delta from the previous point, starting at (0,0) for
                    // the feature.
                    foreach (var (ix, iy) in pts) { WriteVarint(cs, ZigZag(ix - cx)); WriteVarint(cs, ZigZag(iy - cy)); cx = ix; cy = iy; }
                    return (1, cs);
                }

            case LineString ls:
                return (2, EncodeLines(new[] { ls }, extent, minX, maxY, tileSize, lo, hi));

            case MultiLineString mls:
                {
                    var lss = new LineString[mls.NumGeometries];
                    for (int i = 0; i < lss.Length; i++) lss[i] = (LineString)mls.GetGeometryN(i);
                    return (2, EncodeLines(lss, extent, minX, maxY, tileSize, lo, hi));
                }

            case NetTopologySuite.Geometries.Polygon poly:
                return (3, EncodePolygons(new[] { poly }, extent, minX, maxY, tileSize, lo, hi, ring, outRing));

            case MultiPolygon mp:
                {
                    var polys = new NetTopologySuite.Geometries.Polygon[mp.NumGeometries];
                    for (int i = 0; i < polys.Length; i++) polys[i] = (NetTopologySuite.Geometries.Polygon)mp.GetGeometryN(i);
                    return (3, EncodePolygons(polys, extent, minX, maxY, tileSize, lo, hi, ring, outRing));
                }

            // Only the first member that yields commands is encoded, and its type is returned;
            // later members are ignored.
            case GeometryCollection gc:
                for (int i = 0; i < gc.NumGeometries; i++)
                {
                    var r = EncodeGeometry(gc.GetGeometryN(i), extent, minX, maxY, tileSize, lo, hi, ring, outRing);
                    if (r.Cmds is not null) return r;
                }
                return (1, null);

            default:
                return (1, null);
        }
    }

    /// <summary>
    /// Turns one or more lines into MoveTo/LineTo command runs. Each segment is clipped on its own,
    /// so a line that leaves and re-enters the window becomes several runs, while the delta cursor
    /// cx, cy carries across all runs and all lines.
    /// </summary>
    private static List<byte>? EncodeLines(IReadOnlyList<LineString> lines, uint extent,
        double minX, double maxY, double tileSize, double lo, double hi)
    {
        var geom = new List<byte>(64);
        int cx = 0, cy = 0;
        bool wrote = false;

        // Collect consecutive inside-window points, then emit as one LineTo run when a
        // point falls outside (emit a new MoveTo when we re-enter). Simple & allocation-light.
        var run = new List<(double X, double Y)>(32);

        // Writes the pending run as one MoveTo followed by one LineTo with count-1 points, then
        // empties the run. A run needs at least two distinct integer points after rounding,
        // otherwise nothing is written.
        void Flush()
        {
            if (run.Count >= 2)
            {
                // Emit the snapped run verbatim (sub-pixel rounded dups dropped).
                var pts = new List<(int, int)>(run.Count);
                foreach (var (px, py) in run)
                {
                    var ix = (int)Math.Round(px); var iy = (int)Math.Round(py);
                    // Points that round to the same integer pair as the previous point are
                    // collapsed, which keeps zero-length LineTo steps out of the output.
                    if (pts.Count == 0 || pts[^1].Item1 != ix || pts[^1].Item2 != iy) pts.Add((ix, iy));
                }
                if (pts.Count >= 2)
                {
                    WriteVarint(geom, 9); // MoveTo(1) x1
                    WriteVarint(geom, ZigZag(pts[0].Item1 - cx));
                    WriteVarint(geom, ZigZag(pts[0].Item2 - cy));
                    cx = pts[0].Item1; cy = pts[0].Item2;
                    // Example: four points give LineTo 2 | 3<<3 = 26, followed by three delta
                    // pairs.
                    WriteVarint(geom, (uint)(2 | ((pts.Count - 1) << 3))); // LineTo(2)
                    for (int i = 1; i < pts.Count; i++)
                    {
                        WriteVarint(geom, ZigZag(pts[i].Item1 - cx));
                        WriteVarint(geom, ZigZag(pts[i].Item2 - cy));
                        cx = pts[i].Item1; cy = pts[i].Item2;
                    }
                    wrote = true;
                }
            }
            run.Clear();
        }

        foreach (var ls in lines)
        {
            var c = ls.Coordinates;
            run.Clear();
            // Coordinates are walked as segments, so a line with fewer than two coordinates
            // produces no run.
            for (int i = 0; i < c.Length - 1; i++)
            {
                var (x0, y0) = Project(c[i].X, c[i].Y, extent, minX, maxY, tileSize);
                var (x1, y1) = Project(c[i + 1].X, c[i + 1].Y, extent, minX, maxY, tileSize);
                // When a segment is wholly outside, the current run ends there.
                if (!ClipSegment(ref x0, ref y0, ref x1, ref y1, lo, hi))
                {
                    Flush();
                    continue;
                }
                if (run.Count == 0)
                    run.Add((x0, y0));
                else
                {
                    var last = run[^1];
                    // If the clipped start of this segment is not where the run ended, the
                    // previous segment was cut at the border, and a new run is started to avoid
                    // drawing a line along the outside.
                    if (Math.Abs(last.X - x0) > 1e-9 || Math.Abs(last.Y - y0) > 1e-9)
                    {
                        // discontinuity (clipped) — close run and start a new one
                        Flush();
                        run.Add((x0, y0));
                    }
                }
                run.Add((x1, y1));
            }
            Flush();
        }

        return wrote ? geom : null;
    }

    /// <summary>
    /// Encodes each polygon as an exterior ring followed by its holes, each as MoveTo, LineTo and
    /// ClosePath. The cursor persists across every ring and polygon of the feature.
    /// </summary>
    private static List<byte>? EncodePolygons(IReadOnlyList<NetTopologySuite.Geometries.Polygon> polys, uint extent,
        double minX, double maxY, double tileSize, double lo, double hi, List<(double X, double Y)> ring, List<(double X, double Y)> outRing)
    {
        var geom = new List<byte>(64);
        int cx = 0, cy = 0;
        bool wrote = false;

        // Projects, clips, snaps and orients one ring, and returns false when the ring collapses
        // below three distinct points or to zero area.
        bool WriteRing(Coordinate[] cs, bool exterior)
        {
            ring.Clear();
            for (int i = 0; i < cs.Length; i++)
            {
                var (px, py) = Project(cs[i].X, cs[i].Y, extent, minX, maxY, tileSize);
                ring.Add((px, py));
            }
            // Drop the closing duplicate (first==last) before snap-dedupe so the collapse
            // check sees the true consecutive distinct count.
            if (ring.Count > 1 && Math.Abs(ring[0].X - ring[^1].X) < 1e-9 && Math.Abs(ring[0].Y - ring[^1].Y) < 1e-9)
                ring.RemoveAt(ring.Count - 1);

            // No simplification: every source vertex inside the clip window is kept.
            ClipRing(ring, outRing, lo, hi);
            // Sutherland–Hodgman can return fewer than three points when the ring lies entirely
            // outside the window or only touches it.
            if (outRing.Count < 3) return false;

            // Snap to the integer grid and drop consecutive duplicates (after clip, before orientation).
            var snapped = new List<(int X, int Y)>(outRing.Count);
            foreach (var (px, py) in outRing)
            {
                var ix = (int)Math.Round(px);
                var iy = (int)Math.Round(py);
                if (snapped.Count == 0 || snapped[^1].X != ix || snapped[^1].Y != iy)
                    snapped.Add((ix, iy));
            }
            // Rounding can make the last vertex equal to the first again, so trailing copies are
            // removed to keep ClosePath from duplicating an edge.
            while (snapped.Count > 1 && snapped[0].X == snapped[^1].X && snapped[0].Y == snapped[^1].Y)
                snapped.RemoveAt(snapped.Count - 1);
            if (snapped.Count < 3) return false;

            // MVT ring orientation (spec 3.0): exterior clockwise, interior
            // counterclockwise — in tile space with y flipped from projected geo,
            // so exterior ⇒ positive shoelace area, hole ⇒ negative. Use the snapped topology.
            long area2 = 0;
            // Twice the signed shoelace area uses long arithmetic. For the square
            // (0,0),(10,0),(10,10),(0,10) the terms are 0+100+100+0 = 200, which is positive, so
            // the square is kept as an exterior ring.
            for (int i = 0; i < snapped.Count; i++)
            {
                var (ax, ay) = snapped[i];
                var (bx, by) = snapped[(i + 1) % snapped.Count];
                area2 += (long)ax * by - (long)bx * ay;
            }
            // A zero-area ring such as a sliver flattened by snapping is skipped entirely.
            if (area2 == 0) return false; // collapsed
            bool wantPositive = exterior;
            if (wantPositive != (area2 > 0)) snapped.Reverse();

            WriteVarint(geom, 9); // MoveTo(1)
            WriteVarint(geom, ZigZag(snapped[0].X - cx));
            WriteVarint(geom, ZigZag(snapped[0].Y - cy));
            cx = snapped[0].X; cy = snapped[0].Y;
            WriteVarint(geom, (uint)(2 | ((snapped.Count - 1) << 3))); // LineTo(2)
            for (int i = 1; i < snapped.Count; i++)
            {
                WriteVarint(geom, ZigZag(snapped[i].X - cx));
                WriteVarint(geom, ZigZag(snapped[i].Y - cy));
                cx = snapped[i].X; cy = snapped[i].Y;
            }
            // ClosePath is command 7 with count 1, i.e. 7 | 8 = 15. The ring's first point is not
            // repeated.
            WriteVarint(geom, 15); // ClosePath(7)
            wrote = true;
            return true;
        }

        foreach (var p in polys)
        {
            // When the exterior ring is dropped, that polygon's holes are skipped too, so no hole
            // is written without its exterior.
            if (!WriteRing(p.ExteriorRing.Coordinates, true))
                continue;
            foreach (var interior in p.InteriorRings)
                WriteRing(interior.Coordinates, false);
        }

        return wrote ? geom : null;
    }

    // ---------- clipping (Sutherland–Hodgman against the buffered square) ----------

    /// <summary>Clips the segment p0→p1 in place to the [lo,hi]² square (Liang–Barsky).
    /// Returns false when the whole segment is outside (fully clipped out).</summary>
    private static bool ClipSegment(ref double x0, ref double y0, ref double x1, ref double y1,
        double lo, double hi)
    {
        // t0 and t1 are the parameter limits of the visible part of p0 + t·(p1 − p0). Example with
        // window [0,10]: (-5,5)→(5,5) has dx=10, so edge 0 gives r = -5/-10 = 0.5, t0 becomes 0.5
        // and the result is (0,5)→(5,5).
        double t0 = 0, t1 = 1;
        double dx = x1 - x0, dy = y1 - y0;
        // p and q pair each of the four window edges with the segment's direction and the distance
        // to that edge. A zero p means the segment runs parallel to that edge, and a negative q
        // then means it lies outside.
        Span<double> p = stackalloc double[] { -dx, dx, -dy, dy };
        Span<double> q = stackalloc double[] { x0 - lo, hi - x0, y0 - lo, hi - y0 };
        for (int i = 0; i < 4; i++)
        {
            if (p[i] == 0)
            {
                if (q[i] < 0) return false;
                continue;
            }
            double r = q[i] / p[i];
            if (p[i] < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
            else { if (r < t0) return false; if (r < t1) t1 = r; }
        }
        double nx0 = x0 + t0 * dx, ny0 = y0 + t0 * dy;
        double nx1 = x0 + t1 * dx, ny1 = y0 + t1 * dy;
        x0 = nx0; y0 = ny0; x1 = nx1; y1 = ny1;
        return true;
    }

    private static void ClipRing(List<(double X, double Y)> input, List<(double X, double Y)> output, double lo, double hi)
    {
        // The input is copied so that the alternating src/dst lists never write into the caller's
        // ring while it is being read.
        var src = new List<(double X, double Y)>(input);
        var dst = output; // caller's scratch; overwritten
        dst.Clear();

        // Edges are processed in the order left, right, top, bottom, and each edge's output
        // becomes the next edge's input.
        for (int edge = 0; edge < 4; edge++)
        {
            dst.Clear();
            // Once a pass leaves no points, the remaining edges cannot add any, so the loop stops
            // early.
            if (src.Count == 0) break;
            for (int i = 0; i < src.Count; i++)
            {
                var cur = src[i];
                var prev = src[(i + src.Count - 1) % src.Count];
                bool curIn = Inside(cur, edge, lo, hi);
                bool prevIn = Inside(prev, edge, lo, hi);
                if (curIn)
                {
                    if (!prevIn) dst.Add(Intersect(prev, cur, edge, lo, hi));
                    dst.Add(cur);
                }
                else if (prevIn)
                {
                    dst.Add(Intersect(prev, cur, edge, lo, hi));
                }
            }
            (dst, src) = (src, dst);
        }

        // Leave the result in the caller's `output` list.
        if (!ReferenceEquals(src, output))
        {
            output.Clear();
            output.AddRange(src);
        }
    }

    /// <summary>
    /// Points lying exactly on an edge count as inside, so vertices on the window border are kept
    /// unchanged.
    /// </summary>
    private static bool Inside((double X, double Y) p, int edge, double lo, double hi) => edge switch
    {
        0 => p.X >= lo,
        1 => p.X <= hi,
        2 => p.Y >= lo,
        _ => p.Y <= hi,
    };

    // Crossing of the segment a→b with the given clip edge.
    private static (double X, double Y) Intersect((double X, double Y) a, (double X, double Y) b, int edge, double lo, double hi)
    {
        var (ax, ay) = a; var (bx, by) = b;
        // Intersect is called only when exactly one endpoint is inside, so the two points lie on
        // different sides of the edge and the divisor is never zero.
        return edge switch
        {
            0 => (lo, ay + (by - ay) * (lo - ax) / (bx - ax)),
            1 => (hi, ay + (by - ay) * (hi - ax) / (bx - ax)),
            2 => (ax + (bx - ax) * (lo - ay) / (by - ay), lo),
            _ => (ax + (bx - ax) * (hi - ay) / (by - ay), hi),
        };
    }

    // ---------- label point (interior point of the largest polygon part) ----------

    /// <summary>
    /// A point inside the geometry's largest polygon part (NTS InteriorPoint), emitted as the
    /// `__lx`/`__ly` attributes. Unlike the centroid, it stays inside ring or crescent shapes.
    /// </summary>
    public static Coordinate? LabelPoint(Geometry g)
    {
        // For a multipolygon, the part with the largest area (in source units) is chosen. Every
        // other geometry type has no label point.
        NetTopologySuite.Geometries.Polygon? part = g switch
        {
            NetTopologySuite.Geometries.Polygon p => p,
            MultiPolygon mp when mp.NumGeometries > 0 =>
                Enumerable.Range(0, mp.NumGeometries).Select(i => (NetTopologySuite.Geometries.Polygon)mp.GetGeometryN(i)).MaxBy(p => p.Area),
            _ => null,
        };
        if (part is null || part.IsEmpty) return null;

        // NTS InteriorPoint (point guaranteed inside the part) can throw on some degenerate
        // shapes; fall back to the centroid so one bad geometry never kills the tile.
        try { return part.InteriorPoint?.Coordinate; }
        catch { return part.Centroid?.Coordinate; }
    }

    // ---------- projection ----------

    private static (double X, double Y) Project(double lon, double lat, uint extent, double minX, double maxY, double tileSize)
    {
        // X is read as longitude and Y as latitude in degrees. Example at z=1, tile 0/0, extent
        // 4096: lon 0, lat 0 gives gx=gy=0, so px=py=4096, the tile's bottom-right corner.
        double gx = lon / 180.0 * R;
        // The clamp keeps tan() and log() finite near the poles, where the mercator y would
        // otherwise grow without limit.
        double latC = Math.Clamp(lat, -85.06, 85.06);
        double gy = Math.Log(Math.Tan((90 + latC) * Math.PI / 360)) / Math.PI * R;
        double px = (gx - minX) / tileSize * extent;
        double py = (maxY - gy) / tileSize * extent;
        return (px, py);
    }

    // ---------- MVT value encoding ----------

    private static int KeyIndex(string key, List<string> keys, Dictionary<string, int> idx)
    {
        // Returns the existing index or appends the key, so indexes follow first-seen order across
        // all features.
        if (idx.TryGetValue(key, out var i)) return i;
        i = keys.Count; keys.Add(key); idx[key] = i; return i;
    }

    private static int ValueIndex(object v, List<byte[]> values, Dictionary<(byte Type, object Key), int> idx)
    {
        (byte Type, object Key) key;
        // Values are normalized before lookup: signed and unsigned integers become long under code
        // 4, floating types become double under code 3, and DateTime becomes its round-trip "O"
        // string. Any other type becomes its ToString text.
        switch (v)
        {
            case string s: key = (1, s); break;
            case bool flag: key = (7, flag); break;
            case sbyte or short or int or long: key = (4, Convert.ToInt64(v)); break;       // int_value
            case byte or ushort or uint or ulong: key = (4, (long)Convert.ToUInt64(v)); break;
            case float or double or decimal: key = (3, Convert.ToDouble(v)); break;          // double_value
            case DateTime dt: key = (1, dt.ToString("O")); break;
            default: key = (1, v.ToString() ?? ""); break;
        }
        if (idx.TryGetValue(key, out var i)) return i;

        var b = new List<byte>(16);
        switch (key.Type)
        {
            case 1: // string_value
                {
                    var nb = System.Text.Encoding.UTF8.GetBytes((string)key.Key);
                    WriteTag(b, 1, 2); WriteVarint(b, (uint)nb.Length); b.AddRange(nb);
                    break;
                }
            case 3: // double_value (fixed64)
                WriteTag(b, 3, 1);
                // A double is written as eight raw bytes with wire type 1 (fixed64).
                b.AddRange(BitConverter.GetBytes((double)key.Key));
                break;
            case 4: { // int_value / uint_value
                    long lv = (long)key.Key;
                    // Negative integers go to the sint field 6 as zigzag varints, which keeps them
                    // short; non-negative ones go to field 4 as plain varints.
                    if (lv < 0) { WriteTag(b, 6, 0); WriteVarint(b, ZigZag64(lv)); }
                    else { WriteTag(b, 4, 0); WriteVarint(b, (ulong)lv); }
                    break;
                }
            case 7: // bool_value
                WriteTag(b, 7, 0); WriteVarint(b, (bool)key.Key ? 1u : 0u);
                break;
        }
        i = values.Count; values.Add(b.ToArray()); idx[key] = i; return i;
    }

    // ---------- varint / tag ----------

    private static void WriteTag(List<byte> b, int field, int wireType) => WriteVarint(b, (uint)(field << 3 | wireType));

    private static void WriteVarint(List<byte> b, ulong v)
    {
        // Seven bits are written per byte, low bits first, with the high bit set on every byte
        // except the last; e.g. 300 encodes as 0xAC 0x02.
        while (v >= 0x80) { b.Add((byte)(v | 0x80)); v >>= 7; }
        b.Add((byte)v);
    }

    private static void WriteVarint(List<byte> b, uint v) => WriteVarint(b, (ulong)v);

    /// <summary>
    /// ZigZag maps signed to unsigned so small magnitudes stay short: 0→0, -1→1, 1→2, -2→3.
    /// </summary>
    private static uint ZigZag(int v) => (uint)((v << 1) ^ (v >> 31));
    private static ulong ZigZag64(long v) => (ulong)((v << 1) ^ (v >> 63));
}
