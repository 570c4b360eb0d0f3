namespace MapSystem.DataStores.Files.Raster;

using MapSystem.Core.Domain;
using MapSystem.DataStores.Projection;

/// <summary>
/// Yönetilen yeniden örnekleme: istenen bbox'ın (bbox.Srid) her çıktı pikselinin merkezini
/// görüntünün native CRS'ine, oradan kaynak piksele çevirir (en yakın komşu). Görüntü dışı şeffaf.
/// </summary>
public static class RasterWarp
{
    /// <summary>
    /// Reads <paramref name="bbox"/> of <paramref name="img"/> into a width×height tile; null when
    /// the size is empty or the image transform cannot be inverted.
    /// </summary>
    public static RasterTile? Warp(RasterImage img, BoundingBox bbox, int width, int height)
    {
        if (width <= 0 || height <= 0)
            return null;
        var rgba = new byte[width * height * 4];
        double stepX = (bbox.MaxX - bbox.MinX) / width, stepY = (bbox.MaxY - bbox.MinY) / height;
        // The same CRS on both sides needs no reprojection; otherwise the point goes through lon/lat.
        bool native = img.Epsg == bbox.Srid;
        string? bboxWkt = native || bbox.Srid == 4326 || RasterCrs.IsWebMercator(bbox.Srid, null) ? null : CrsRegistry.WktForEpsg(bbox.Srid);
        for (int j = 0; j < height; j++)
        {
            double y = bbox.MaxY - (j + 0.5) * stepY;
            for (int i = 0; i < width; i++)
            {
                double x = bbox.MinX + (i + 0.5) * stepX, nx = x, ny = y;
                if (!native)
                {
                    double lon = x, lat = y;
                    if (RasterCrs.IsWebMercator(bbox.Srid, null))
                        (lon, lat) = RasterCrs.MercToLonLat(x, y);
                    else if (bboxWkt is not null && !CoordinateTransformer.TryTransformPoint(x, y, bboxWkt, CoordinateTransformer.Wgs84Wkt, out lon, out lat))
                        continue;
                    // A raster without a CRS is taken as lon/lat (the input is passed through).
                    RasterCrs.LonLatToNative(lon, lat, img.Epsg, img.CrsWkt, out nx, out ny);
                }
                if (!img.Transform.ToPixel(nx, ny, out var col, out var row))
                    return null;
                int c = (int)Math.Floor(col), r = (int)Math.Floor(row);
                if (c < 0 || r < 0 || c >= img.Width || r >= img.Height)
                    continue;
                Buffer.BlockCopy(img.Rgba, (r * img.Width + c) * 4, rgba, (j * width + i) * 4, 4);
            }
        }
        return new RasterTile(width, height, rgba);
    }
}
