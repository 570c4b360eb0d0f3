/*
 * Converts points between a raster's native CRS and WGS84 lon/lat. Both directions try the same
 * order. Geographic codes or WKT pass the coordinates through, and Web Mercator uses the
 * closed-form spherical formulas here. Anything else goes through CoordinateTransformer with WKT
 * from ResolveWkt. When no WKT can be resolved, the input is returned unchanged with false, which
 * ManagedRasterEngine uses to skip corners.
 */
namespace MapSystem.DataStores.Files.Raster;

using MapSystem.DataStores.Projection;

/// <summary>
/// Raster native CRS ↔ EPSG:4326 dönüşümü. Coğrafik (4326/4269/4258) ve Web Mercator
/// (3857/102100/900913) doğrudan; diğerleri WKT (sidecar .prj ya da UTM) üzerinden
/// CoordinateTransformer ile. Çözülemezse koordinat olduğu gibi döner.
/// </summary>
public static class RasterCrs
{
    /// <summary>
    /// Web Mercator x at longitude 180, as LonToMercX shows; it also scales y.
    /// </summary>
    private const double MercatorR = 20037508.342789244;

    public static bool IsGeographic(int? epsg, string? wkt)
    {
        if (epsg is 4326 or 4269 or 4258)
            return true;
        // Projected WKT also embeds a GEOGCS, so only WKT without PROJCS counts as geographic.
        return !string.IsNullOrWhiteSpace(wkt)
            && wkt.Contains("GEOGCS", StringComparison.OrdinalIgnoreCase)
            && !wkt.Contains("PROJCS", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsWebMercator(int? epsg, string? wkt)
    {
        if (epsg is 3857 or 102100 or 900913)
            return true;
        // Any WKT containing one of these substrings anywhere is treated as Web Mercator.
        return !string.IsNullOrWhiteSpace(wkt)
            && (wkt.Contains("3857") || wkt.Contains("Pseudo-Mercator", StringComparison.OrdinalIgnoreCase)
                || wkt.Contains("900913"));
    }

    /// <summary>EPSG:4326 lon/lat → raster native koordinatı (x,y).</summary>
    public static bool LonLatToNative(double lon, double lat, int? epsg, string? wkt, out double x, out double y)
    {
        if (IsGeographic(epsg, wkt))
        {
            x = lon; y = lat; return true;
        }
        if (IsWebMercator(epsg, wkt))
        {
            x = LonToMercX(lon); y = LatToMercY(lat); return true;
        }
        // Reached only for codes that are neither geographic nor Web Mercator, so a sidecar WKT or
        // ResolveWkt's UTM branch supplies the definition.
        var src = ResolveWkt(epsg, wkt);
        if (src != null)
            return CoordinateTransformer.TryTransformPoint(lon, lat,
                CoordinateTransformer.Wgs84Wkt,
                src, out x, out y);
        x = lon; y = lat; return false;
    }

    /// <summary>Native → EPSG:4326 lon/lat.</summary>
    public static bool NativeToLonLat(double x, double y, int? epsg, string? wkt, out double lon, out double lat)
    {
        if (IsGeographic(epsg, wkt))
        {
            lon = x; lat = y; return true;
        }
        if (IsWebMercator(epsg, wkt))
        {
            (lon, lat) = MercToLonLat(x, y);
            return true;
        }
        var src = ResolveWkt(epsg, wkt);
        if (src != null)
            return CoordinateTransformer.TryTransformPoint(x, y, src,
                CoordinateTransformer.Wgs84Wkt,
                out lon, out lat);
        lon = x; lat = y; return false;
    }

    /// <summary>
    /// Sidecar WKT varsa o; yoksa EPSG kodundan: 4326 → WGS84,
    /// 3857/102100/900913 → Pseudo-Mercator WKT, UTM → zone WKT.
    /// </summary>
    public static string? ResolveWkt(int? epsg, string? sidecarWkt)
    {
        // Sidecar text wins over the EPSG code.
        if (!string.IsNullOrWhiteSpace(sidecarWkt))
            return sidecarWkt;
        if (epsg == null)
            return null;
        if (epsg == 4326)
            return CoordinateTransformer.Wgs84Wkt;
        if (epsg is 3857 or 102100 or 900913)
            return "PROJCS[\"WGS 84 / Pseudo-Mercator\",GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Mercator_1SP\"],PARAMETER[\"central_meridian\",0],PARAMETER[\"scale_factor\",1],PARAMETER[\"false_easting\",0],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"3857\"]]";
        // Any other code, including 4269 and 4258, falls through to UtmWkt and yields null unless
        // it is a WGS84 UTM code. The conversion methods handle those two geographic codes before
        // they reach here.
        return UtmWkt(epsg.Value);
    }

    public static string? UtmWkt(int epsg)
    {
        bool north;
        int zone;
        if (epsg is >= 32601 and <= 32660)
        {
            north = true;
            // EPSG 32633 gives zone 33 north.
            zone = epsg - 32600;
        }
        else if (epsg is >= 32701 and <= 32760)
        {
            north = false;
            zone = epsg - 32700;
        }
        else
        {
            return null;
        }
        // Central meridian of the 6° zone: zone 33 gives 33·6 − 183 = 15°, and zone 1 gives −177°.
        int cm = zone * 6 - 183;
        // Southern zones use a 10,000,000 m false northing so northings stay positive.
        int fn = north ? 0 : 10000000;
        return $"PROJCS[\"WGS 84 / UTM zone {zone}{(north ? 'N' : 'S')}\"," +
               $"GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],"
               + $"PARAMETER[\"central_meridian\",{cm}],PARAMETER[\"scale_factor\",0.9996],"
               + $"PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",{fn}],"
               + $"UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"{epsg}\"]]";
    }

    public static double LonToMercX(double lon) => lon / 180.0 * MercatorR;

    public static double LatToMercY(double lat)
    {
        // Clamping keeps tan finite at the poles. At this latitude y reaches MercatorR, so the
        // projected world is square.
        lat = Math.Clamp(lat, -85.05112878, 85.05112878);
        double rad = lat * Math.PI / 180.0;
        return MercatorR / Math.PI * Math.Log(Math.Tan(Math.PI / 4 + rad / 2));
    }

    public static (double lon, double lat) MercToLonLat(double x, double y)
    {
        double lon = x / MercatorR * 180.0;
        double lat = y / MercatorR * 180.0;
        // Inverse of LatToMercY: y is first scaled to degrees, then lat = 2·atan(e^ψ) − π/2 with ψ
        // in radians, so y = 0 gives lat 0.
        lat = 180.0 / Math.PI * (2 * Math.Atan(Math.Exp(lat * Math.PI / 180.0)) - Math.PI / 2);
        return (lon, lat);
    }
}
