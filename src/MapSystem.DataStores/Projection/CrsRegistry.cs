using System;
using System.Collections.Concurrent;
using MapSystem.DataStores.Files.Raster;
using MapSystem.DataStores.Files.Raster.Gdal;
using OSGeo.OSR;

namespace MapSystem.DataStores.Projection;

public static class CrsRegistry
{
    private static readonly ConcurrentDictionary<int, string> Cache = new();

    public static string WktForEpsg(int epsg)
    {
        // Resolve runs at most once per code under normal use; the cached text, including a
        // fallback, is kept for the process.
        return Cache.GetOrAdd(epsg, Resolve);
    }

    private static string Resolve(int epsg)
    {
        // GDAL's WKT for Web Mercator keeps its sphere only in a PROJ4 extension that the transformer
        // does not read, so these codes always take the built-in WKT.
        if (epsg is 3857 or 102100 or 900913)
            return CoordinateTransformer.WebMercatorWkt;
        // Prefer the PROJ database that GDAL uses.
        try
        {
            GdalEnvironment.EnsureInitialized();
            if (GdalEnvironment.Available)
            {
                using var srs = new SpatialReference("");
                // ImportFromEPSG returns 0 on success; any other result falls through to the
                // built-in WKTs.
                if (srs.ImportFromEPSG(epsg) == 0)
                {
                    srs.ExportToWkt(out var wkt, null);
                    if (!string.IsNullOrWhiteSpace(wkt))
                        return wkt;
                }
            }
        }
        catch
        { }

        return epsg switch
        {
            4326 => CoordinateTransformer.Wgs84Wkt,
            3857 or 102100 or 900913 => CoordinateTransformer.WebMercatorWkt,
            4258 or 4045 => Grs80GeographicWkt(epsg),
            >= 5253 and <= 5259 => TurefTmWkt(epsg),
            _ => RasterCrs.UtmWkt(epsg)
        };
    }

    // TUREF / TM<n>: GRS80 geographic datum, Transverse Mercator about the zone central meridian (27+3(n-5253)), k=1, false easting 500 km, scale 1, metres. Used when
    // no GDAL is available to build the WKT from the PROJ database
    private static string TurefTmWkt(int epsg)
    {
        // For example 5253 gives 27, 5256 gives 36 and 5259 gives 45; the same number goes into
        // the TM name.
        var cm = 27 + (epsg - 5253) * 3;
        return $"PROJCS[\"TUREF / TM{cm}\"," +
               Grs80Geogcs("TUREF") +
               ",PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\"," + cm + "]," +
               "PARAMETER[\"scale_factor\",1],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0]," +
               "UNIT[\"metre\",1],AUTHORITY[\"EPSG\",\"" + epsg + "\"]]";
    }

    private static string Grs80GeographicWkt(int epsg)
    {
        var name = epsg == 4258 ? "ETRS89" : "TUREF";
        // Inserts the authority before the final closing brackets, relying on "]]" first appearing
        // at the end of the UNIT clause.
        return Grs80Geogcs(name).Replace("]]", $"],AUTHORITY[\"EPSG\",\"{epsg}\"]]");
    }

    private static string Grs80Geogcs(string name) =>
        $"GEOGCS[\"{name}\",DATUM[\"{name}\",SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]]," +
        "PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";
}
