using MapSystem.Core.Domain;

namespace MapSystem.Tiles;

/// <summary>
/// Tile-matrix math (guide "瓦片矩阵": zoom z, column x, row y measured from the north edge). The grid is
/// 2^z x 2^z; EPSG:4326 bounds follow the slippy-map latitudes, EPSG:3857 covers the ±20 037 508.3428 m square.
/// </summary>
public static class TileMatrix
{
    /// <summary>
    /// Shifting into a long keeps 2^z exact. At z = 20 that is 1 048 576 tiles per axis.
    /// </summary>
    public static long TilesPerAxis(int z) => 1L << z; // 2^z; valid for z <= 30

    public static bool IsValid(int z, int x, int y)
    {
        // Zoom is capped at 30 so the tile count stays within the shift's valid range.
        if (z < 0 || z > 30) return false;
        long n = TilesPerAxis(z);
        return x >= 0 && x < n && y >= 0 && y < n;
    }

    /// <summary>EPSG:4326 bounds of tile z/x/y (x/y measured from the north edge).</summary>
    public static BoundingBox TileBounds4326(int z, int x, int y)
    {
        double n = TilesPerAxis(z);
        double minX = x / n * 360.0 - 180.0, maxX = (x + 1) / n * 360.0 - 180.0;
        // A row index grows southward, so row y gives the top edge and row y+1 the bottom. For
        // z=1, y=0: maxLat is about 85.0511 and minLat is 0.
        double maxLat = ToLat(1.0 - 2.0 * y / n), minLat = ToLat(1.0 - 2.0 * (y + 1) / n);
        return new BoundingBox(minX, minLat, maxX, maxLat, 4326);
    }

    /// <summary>EPSG:3857 bounds of tile z/x/y (x/y measured from the north edge).</summary>
    public static BoundingBox TileBounds3857(int z, int x, int y)
    {
        double n = TilesPerAxis(z);
        // Each tile spans the full square divided by n. At z = 1 one tile is about 20 037 508 m
        // wide.
        double tileSize = 2 * 20037508.342789244 / n;
        double minX = -20037508.342789244 + x * tileSize;
        // Y is measured from the north edge, so rows are subtracted from the top of the square.
        double maxY = 20037508.342789244 - y * tileSize;
        return new BoundingBox(minX, maxY - tileSize, minX + tileSize, maxY, 3857);
    }

    /// <summary>
    /// EPSG:4326 bounds of tile z/x/y expanded by <paramref name="bufferRatio"/> (e.g. 0.05 = 5%) on every side — the
    /// window we rasterize so text/lines that run past the tile edge still appear. Not clamped to the world extent:
    /// geometry beyond it simply isn't found by the store.
    /// </summary>
    public static BoundingBox TileBoundsBuffered4326(int z, int x, int y, double bufferRatio)
    {
        BoundingBox t = TileBounds4326(z, x, y);
        // The buffer scales with the tile's own size, so a 10° tile with a 0.05 ratio grows 0.5°
        // on each side.
        double dx = t.Width * bufferRatio, dy = t.Height * bufferRatio;
        return new BoundingBox(t.MinX - dx, t.MinY - dy, t.MaxX + dx, t.MaxY + dy, 4326);
    }

    /// <summary>Tile containing a WGS84 lat/lng (the slippy-map tile covering that point).</summary>
    public static (long X, long Y) LngLatToTile(double lng, double lat, int z)
    {
        double n = TilesPerAxis(z);
        // The latitude is clamped to the Web-Mercator limit, where the projection stays finite and
        // y stays within the grid.
        lat = Math.Clamp(lat, -85.05112878, 85.05112878);
        lng = Math.Clamp(lng, -180, 180);
        long x = (long)Math.Floor((lng + 180.0) / 360.0 * n);
        double latRad = lat * Math.PI / 180.0;
        long y = (long)Math.Floor((1.0 - Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad)) / Math.PI) / 2.0 * n);
        long max = TilesPerAxis(z) - 1;
        // Longitude 180 gives x = n, one past the last column, so it is clamped to the eastern
        // tile. At z=1, lng 0 gives x = 1.
        return (Math.Clamp(x, 0, max), Math.Clamp(y, 0, max));
    }

    /// <summary>Inclusive tile range <c>(minX, minY, maxX, maxY)</c> covering a WGS84 bbox at zoom <paramref name="z"/>.</summary>
    public static (long Xmin, long Ymin, long Xmax, long Ymax) TileRange(BoundingBox bbox4326, int z)
    {
        // Top-left comes from (MinX, MaxY) because rows grow southward. The returned range is
        // inclusive on both ends.
        var tl = LngLatToTile(bbox4326.MinX, bbox4326.MaxY, z);
        var br = LngLatToTile(bbox4326.MaxX, bbox4326.MinY, z);
        return (tl.X, tl.Y, br.X, br.Y);
    }

    /// <summary>
    /// This is the inverse Mercator. A yFraction of 1 gives the north limit, 0 the equator, and -1
    /// the south limit.
    /// </summary>
    private static double ToLat(double yFraction) =>
        Math.Atan(Math.Sinh(Math.PI * yFraction)) * 180.0 / Math.PI;
}
