using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MapSystem.DataStores.Files.Raster.Gdal;
using OSGeo.OSR;

namespace MapSystem.DataStores.Projection;

// Enumerates selectable map CRSs from the bundled PROJ database at runtime, so the list is never hand-maintained. A curated set is used when the
// database is not available.
public static class CrsCatalog
{
    private static readonly object Gate = new();
    private static volatile IReadOnlyList<CrsEntry> _all;
    private static Dictionary<int, CrsEntry> _byCode;

    // Metres per degree at the WGS84 equator, the unit of a geographic CRS.
    public const double MetresPerDegree = 111319.49079327358;
    private static readonly ConcurrentDictionary<int, double> UnitCache = new();

    // Metres per horizontal unit of the given CRS: degrees (111319.49) for a geographic CRS, otherwise the CRS's linear unit in metres. Defaults to 1 when unknown.
    public static double MetersPerUnit(int epsg)
    {
        // The result is cached per code, including the fallback 1.0, so a failed lookup is never
        // retried.
        return UnitCache.GetOrAdd(epsg, code =>
        {
            var e = Find(code);
            if (e is { Geographic: true })
                return MetresPerDegree;
            try
            {
                GdalEnvironment.EnsureInitialized();
                if (GdalEnvironment.Available)
                {
                    using var srs = new OSGeo.OSR.SpatialReference("");
                    if (srs.ImportFromEPSG(code) == 0)
                    {
                        if (srs.IsGeographic() != 0)
                            return MetresPerDegree;
                        var u = srs.GetLinearUnits();
                        // Only a positive unit below 1,000,000 metres is accepted; zero, negative
                        // or absurd values fall back to 1.
                        if (u > 0 && u < 1000000)
                            return u;
                    }
                }
            }
            catch
            { }
            return 1.0;
        });
    }

    public static IReadOnlyList<CrsEntry> All
    {
        get
        {
            // Unlocked fast path once built; _all is assigned only inside the lock, after Build
            // returns a complete list.
            if (_all != null)
                return _all;
            lock (Gate)
            {
                if (_all == null)
                {
                    var all = Build();
                    // _byCode is filled under the same lock before _all is published, so Find can read it
                    // after touching All.
                    _byCode = all.ToDictionary(e => e.Epsg);
                    _all = all;
                }
                return _all;
            }
        }
    }

    public static CrsEntry? Find(int epsg)
    {
        // Forces the catalog to be built so _byCode is set before it is read.
        _ = All;
        return _byCode.TryGetValue(epsg, out var e) ? e : null;
    }

    // Human label for an SRID: the catalog name when known, otherwise EPSG:<code>. Used on map load to show the user what the source data resolved to.
    public static string NameFor(int epsg)
    {
        var entry = Find(epsg);
        return entry?.Name ?? $"EPSG:{epsg}";
    }

    private static IReadOnlyList<CrsEntry> Build()
    {
        var list = new List<CrsEntry>();
        try
        {
            GdalEnvironment.EnsureInitialized();
            if (GdalEnvironment.Available)
            {
                var infos = Osr.GetCRSInfoListFromDatabase("EPSG", out var count);
                try
                {
                    for (var i = 0; i < count; i++)
                    {
                        var ci = infos[i];
                        // A null entry is treated like a deprecated one and skipped.
                        if (ci?.deprecated ?? true)
                            continue;
                        // Plain geographic or projected CRSs only (no vertical/compound), matching what the UI offers.
                        if (ci.type != CRSType.OSR_CRS_TYPE_GEOGRAPHIC_2D && ci.type != CRSType.OSR_CRS_TYPE_PROJECTED)
                            continue;
                        // Codes that are not plain integers are dropped, since entries are keyed
                        // by a numeric EPSG code.
                        if (!int.TryParse(ci.code, out var code))
                            continue;
                        var geo = ci.type == CRSType.OSR_CRS_TYPE_GEOGRAPHIC_2D;
                        // The extent is given in WGS84 degrees; it stays all zero when the database did not provide it.
                        double w = 0, s = 0, e = 0, n = 0;
                        if (ci.bbox_valid)
                        {
                            w = ci.west_lon_degree;
                            e = ci.east_lon_degree;
                            s = ci.south_lat_degree;
                            n = ci.north_lat_degree;
                            // A wrap-around extent (west >= east) is a band that spans the antimeridian; present it as the whole globe.
                            if (e <= w)
                            {
                                w = -180;
                                e = 180;
                            }
                        }
                        list.Add(new CrsEntry(code, ci.name ?? ci.code, geo, w, s, e, n));
                    }
                }
                finally
                {
                    infos?.Dispose();
                }
            }
        }
        catch
        {
            // Fall through to the curated set.
        }
        // The curated set is used only when the database gave nothing, whether through failure,
        // absence of GDAL or filtering everything out.
        if (list.Count == 0)
            list.AddRange(BuiltIn());
        // Stable by code, dedupe in case the database carries the same numeric code under two variants.
        return list.GroupBy(e => e.Epsg).Select(g => g.First()).OrderBy(e => e.Epsg).ToList();
    }

    // Fallback subset so the picker works without GDAL.
    private static IEnumerable<CrsEntry> BuiltIn()
    {
        yield return new CrsEntry(4326, "WGS 84", true, -180, -90, 180, 90);
        yield return new CrsEntry(4258, "ETRS89", true, -16.1, 32.88, 40.18, 84.73);
        // NAD83 and NAD27 extents run past 180 east (167.65 to 312.26) rather than using negative
        // longitudes.
        yield return new CrsEntry(4269, "NAD83", true, 167.65, 14.92, 312.26, 86.46);
        yield return new CrsEntry(4267, "NAD27", true, 167.65, 7.15, 312.26, 83.17);
        yield return new CrsEntry(4230, "ED50", true, -16.1, 25.71, 48.8, 84.17);
        yield return new CrsEntry(3857, "WGS 84 / Pseudo-Mercator", false, -180, -85.06, 180, 85.06);
        yield return new CrsEntry(3035, "ETRS89-extended / LAEA Europe", false, -35.58, 24.6, 44.83, 84.73);
        yield return new CrsEntry(4045, "TUREF", true, 25.62, 34.42, 44.83, 43.45);
        yield return new CrsEntry(5253, "TUREF / TM27", false, 25.62, 34.42, 28.5, 43.45);
        yield return new CrsEntry(5254, "TUREF / TM30", false, 28.5, 34.42, 31.5, 43.45);
        yield return new CrsEntry(5255, "TUREF / TM33", false, 31.5, 34.42, 34.5, 43.45);
        yield return new CrsEntry(5256, "TUREF / TM36", false, 34.5, 34.42, 37.5, 43.45);
        yield return new CrsEntry(5257, "TUREF / TM39", false, 37.5, 34.42, 40.5, 43.45);
        yield return new CrsEntry(5258, "TUREF / TM42", false, 40.5, 34.42, 43.5, 43.45);
        yield return new CrsEntry(5259, "TUREF / TM45", false, 43.5, 34.42, 44.83, 43.45);
        for (var z = 1; z <= 60; z++)
            yield return new CrsEntry(32600 + z, $"WGS 84 / UTM zone {z}N", false, -180 + (z - 1) * 6, 0, -174 + (z - 1) * 6, 84);
        for (var z = 1; z <= 60; z++)
            yield return new CrsEntry(32700 + z, $"WGS 84 / UTM zone {z}S", false, -180 + (z - 1) * 6, -80, -174 + (z - 1) * 6, 0);
        for (var z = 28; z <= 38; z++)
            yield return new CrsEntry(23000 + z, $"ED50 / UTM zone {z}N", false, -180 + (z - 1) * 6, 23, -174 + (z - 1) * 6, 84);
        for (var z = 28; z <= 38; z++)
            yield return new CrsEntry(25800 + z, $"ETRS89 / UTM zone {z}N", false, -180 + (z - 1) * 6, 32, -174 + (z - 1) * 6, 84);
    }
}
