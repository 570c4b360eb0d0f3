// Stand-in for the TWKB (Tiny WKB) decoder that the PostGIS dialect names as its client, which no
// registry here serves. It reads what ST_AsTWKB writes into NetTopologySuite geometries.
using NetTopologySuite.Geometries;

namespace NetTopologySuite.IO;

/// <summary>Decodes TWKB: a header byte (type, precision), a metadata byte (bbox, size, id list,
/// extended dimensions, empty), then varint, delta-encoded coordinates scaled by 10^precision.</summary>
public sealed class TwkbReader(GeometryFactory factory)
{
    /// <summary>Reads one TWKB geometry.</summary>
    public Geometry Read(byte[] data)
    {
        int pos = 0;
        return ReadGeometry(data, ref pos);
    }

    private Geometry ReadGeometry(byte[] b, ref int pos)
    {
        int header = b[pos++];
        int type = header & 0x0F;
        double scale = Math.Pow(10, ZigZag((uint)(header >> 4)));
        int meta = b[pos++];
        bool hasBbox = (meta & 1) != 0, hasSize = (meta & 2) != 0, hasIds = (meta & 4) != 0;
        bool hasExt = (meta & 8) != 0, isEmpty = (meta & 16) != 0;
        int dims = 2;
        double zScale = 1;
        bool hasZ = false;
        if (hasExt)
        {
            int ext = b[pos++];
            hasZ = (ext & 1) != 0;
            dims += (hasZ ? 1 : 0) + ((ext & 2) != 0 ? 1 : 0);
            zScale = Math.Pow(10, (ext >> 2) & 7);
        }
        if (hasSize) ReadUVarint(b, ref pos);
        if (hasBbox)
            for (int i = 0; i < dims * 2; i++) ReadUVarint(b, ref pos);
        if (isEmpty) return Empty(type);

        var last = new long[dims];
        Coordinate[] Points(ref int p, int n)
        {
            var coords = new Coordinate[n];
            for (int i = 0; i < n; i++)
            {
                for (int d = 0; d < dims; d++) last[d] += ZigZag(ReadUVarint(b, ref p));
                coords[i] = hasZ
                    ? new CoordinateZ(last[0] / scale, last[1] / scale, last[2] / zScale)
                    : new Coordinate(last[0] / scale, last[1] / scale);
            }
            return coords;
        }
        LineString Line(ref int p) => factory.CreateLineString(Points(ref p, (int)ReadUVarint(b, ref p)));
        Polygon Poly(ref int p)
        {
            int rings = (int)ReadUVarint(b, ref p);
            if (rings == 0) return factory.CreatePolygon();
            var rs = new LinearRing[rings];
            for (int r = 0; r < rings; r++)
            {
                var pts = Points(ref p, (int)ReadUVarint(b, ref p));
                // A ring is closed by its first point.
                if (pts.Length > 0 && !pts[0].Equals2D(pts[^1])) pts = [.. pts, pts[0].Copy()];
                rs[r] = factory.CreateLinearRing(pts);
            }
            return factory.CreatePolygon(rs[0], rs[1..]);
        }

        switch (type)
        {
            case 1: return factory.CreatePoint(Points(ref pos, 1)[0]);
            case 2: return Line(ref pos);
            case 3: return Poly(ref pos);
        }
        int n = (int)ReadUVarint(b, ref pos);
        if (hasIds)
            for (int i = 0; i < n; i++) ReadUVarint(b, ref pos);
        switch (type)
        {
            case 4:
                return factory.CreateMultiPoint(Points(ref pos, n).Select(factory.CreatePoint).ToArray());
            case 5:
                var lines = new LineString[n];
                for (int i = 0; i < n; i++) lines[i] = Line(ref pos);
                return factory.CreateMultiLineString(lines);
            case 6:
                var polys = new Polygon[n];
                for (int i = 0; i < n; i++) polys[i] = Poly(ref pos);
                return factory.CreateMultiPolygon(polys);
            case 7:
                var parts = new Geometry[n];
                for (int i = 0; i < n; i++) parts[i] = ReadGeometry(b, ref pos);
                return factory.CreateGeometryCollection(parts);
            default:
                throw new FormatException($"Unknown TWKB geometry type {type}.");
        }
    }

    private Geometry Empty(int type) => type switch
    {
        1 => factory.CreatePoint(),
        2 => factory.CreateLineString(),
        3 => factory.CreatePolygon(),
        4 => factory.CreateMultiPoint(),
        5 => factory.CreateMultiLineString(),
        6 => factory.CreateMultiPolygon(),
        _ => factory.CreateGeometryCollection(),
    };

    private static ulong ReadUVarint(byte[] b, ref int pos)
    {
        ulong value = 0;
        for (int shift = 0; ; shift += 7)
        {
            byte x = b[pos++];
            value |= (ulong)(x & 0x7F) << shift;
            if ((x & 0x80) == 0) return value;
        }
    }

    private static long ZigZag(ulong v) => (long)(v >> 1) ^ -(long)(v & 1);
}
