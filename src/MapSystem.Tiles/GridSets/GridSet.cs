/*
 * Models a tile matrix whose level-0 size doubles in each dimension per zoom level, and derives
 * resolution, OGC scale, tile validity and tile bounds from the extent. TileRange converts a WGS84
 * extent into the grid's native CRS through ToNative, then turns it into tile indices clamped to
 * the matrix.
 */
using MapSystem.Core.Domain;
using MapSystem.DataStores.Projection;

namespace MapSystem.Tiles.GridSets;

/// <summary>OGC grid set definition.</summary>
public sealed record GridSet(string Id, string Title, int Srid, string CrsUrn,
    double MinX, double MinY, double MaxX, double MaxY, int TileSize, int MaxLevel,
    int MatrixWidth0, int MatrixHeight0, double MetersPerUnit)
{
    public const double OgcPixelSizeMetres = 0.00028;
    /// <summary>
    /// Shifting left doubles the width per level, done in long so deep levels do not overflow int;
    /// for example, a MatrixWidth0 of 2 at z 3 gives 16.
    /// </summary>
    public long MatrixWidth(int z) => (long)MatrixWidth0 << z;
    public long MatrixHeight(int z) => (long)MatrixHeight0 << z;
    /// <summary>
    /// Gives units per pixel: a 360-unit extent with a MatrixWidth0 of 2 and 256-pixel tiles gives
    /// 0.703125 at z 0.
    /// </summary>
    public double Resolution(int z) => (MaxX - MinX) / (MatrixWidth(z) * TileSize);
    public double ScaleDenominator(int z) => Resolution(z) * MetersPerUnit / OgcPixelSizeMetres;
    public bool IsValid(int z, int x, int y) => z >= 0 && z <= MaxLevel && x >= 0 && y >= 0 && x < MatrixWidth(z) && y < MatrixHeight(z);
    public BoundingBox TileBounds(int z, int x, int y)
    {
        // This is the span of one tile in units, used on both axes, so tiles are square; rows
        // count down from MaxY.
        var res = (MaxX - MinX) / MatrixWidth(z);
        var left = MinX + x * res; var top = MaxY - y * res;
        return new BoundingBox(left, top - res, left + res, top, Srid);
    }
    /// <summary>Tile x/y range covering a WGS84 extent.</summary>
    public (long xMin, long yMin, long xMax, long yMax) TileRange(BoundingBox bbox4326, int z)
    {
        var native = Srid == 4326 ? bbox4326 : ToNative(bbox4326);
        var res = (MaxX - MinX) / MatrixWidth(z);
        // Floor puts an edge lying exactly on a tile boundary into the following tile, and
        // clamping then keeps every index within the matrix.
        long x0 = (long)Math.Floor((native.MinX - MinX) / res);
        long x1 = (long)Math.Floor((native.MaxX - MinX) / res);
        long y0 = (long)Math.Floor((MaxY - native.MaxY) / res);
        long y1 = (long)Math.Floor((MaxY - native.MinY) / res);
        long maxX = MatrixWidth(z) - 1, maxY = MatrixHeight(z) - 1;
        return (Math.Clamp(x0, 0, maxX), Math.Clamp(y0, 0, maxY), Math.Clamp(x1, 0, maxX), Math.Clamp(y1, 0, maxY));
    }
    private BoundingBox ToNative(BoundingBox b)
    {
        if (Srid is 3857 or 3395)
        {
            var (x0, y0) = MercatorForward(b.MinX, b.MinY);
            var (x1, y1) = MercatorForward(b.MaxX, b.MaxY);
            return new BoundingBox(x0, y0, x1, y1, Srid);
        }
        // A catalogued projected CRS takes the extent projected with its WKT, sampled as the grid's
        // own area is; other SRIDs keep their coordinates and are only relabelled.
        if (CrsCatalog.Find(Srid) is { Geographic: false } c
            && GridSetRegistry.ProjectArea(Srid, c with { West = b.MinX, South = b.MinY, East = b.MaxX, North = b.MaxY }) is { } p)
            return new BoundingBox(p.minX, p.minY, p.maxX, p.maxY, Srid);
        return b with { Srid = Srid };
    }
    private static (double X, double Y) MercatorForward(double lon, double lat)
    {
        // Clamping keeps the tangent finite at the poles.
        lat = Math.Clamp(lat, -85.05112878, 85.05112878);
        const double R = 6378137.0, D = Math.PI / 180.0;
        return (R * lon * D, R * Math.Log(Math.Tan(Math.PI / 4 + lat * D / 2)));
    }
}
