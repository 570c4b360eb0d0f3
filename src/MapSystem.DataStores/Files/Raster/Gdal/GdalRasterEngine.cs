/*
 * Opens raster files through GDAL to check whether they can be read, report on their CRS,
 * georeferencing and overviews, and build missing overviews for large images. It also reprojects
 * any map window into an RGBA tile and computes a WGS84 extent. Every public entry point calls
 * GdalEnvironment.EnsureInitialized before using GDAL. ReadWindow takes a cached RenderPlan from
 * the static PlanCache, warps the source into an in-memory dataset with gdalwarp arguments, and
 * hands the result to Compose. Compose turns the warped bands into bytes through a palette lookup,
 * a gray stretch or an RGB stretch, and applies alpha and the transparent-colour test.
 */
using System.Collections.Concurrent;
using System.Globalization;
using MapSystem.Core.Domain;
using MapSystem.Core.Text;
using OSGeo.OSR;

namespace MapSystem.DataStores.Files.Raster.Gdal;

using OSGeo.GDAL;

/// <summary>
/// GDAL tabanlı raster probu + pencere okuyucu.
/// </summary>
public sealed partial class GdalRasterEngine : IRasterEngine
{
    public string Name => "GDAL";

    /// <summary>Stratejik overview üretiminden önce.</summary>
    private const long OverviewPixelThreshold = 4_000_000;

    /// <summary>
    /// Paths starting with "/vsi" are GDAL virtual filesystem paths, so they skip the File.Exists
    /// check. Any exception while opening means "cannot open".
    /// </summary>
    public bool CanOpen(string path)
    {
        GdalEnvironment.EnsureInitialized();
        if (!GdalEnvironment.Available) return false;
        if (!path.StartsWith("/vsi", StringComparison.Ordinal) && !File.Exists(path)) return false;
        try
        {
                        using Dataset ds = Gdal.Open(path, Access.GA_ReadOnly);
            return ds is not null;
        }
        catch { return false; }
    }

    public RasterChecks Inspect(string path)
    {
        GdalEnvironment.EnsureInitialized();
        using Dataset ds = Gdal.Open(path, Access.GA_ReadOnly);

        string wkt = ds.GetProjectionRef();
        int? epsg = EpsgOf(wkt);

        double[] gt = new double[6];
        ds.GetGeoTransform(gt);
        // A dataset with no geotransform reports the identity transform (0,1,0,0,0,1). Any other
        // value counts as georeferenced, and so does any ground control point.
        bool geotiffGeoreferenced = gt[0] != 0 || gt[1] != 1 || gt[2] != 0 ||
                                    gt[3] != 0 || gt[4] != 0 || gt[5] != 1 ||
                                    ds.GetGCPCount() > 0;

        // Only the first band's overview count is checked.
        int ovr = ds.RasterCount > 0 ? ds.GetRasterBand(1).GetOverviewCount() : 0;
        long pixels = (long)ds.RasterXSize * ds.RasterYSize;
        // Overviews are recommended only when none exist and the image is large. For example,
        // 3000×2000 gives 6,000,000 pixels, which is above 4,000,000, so with 0 overviews needsOvr
        // is true.
        bool needsOvr = ovr == 0 && pixels > OverviewPixelThreshold;

        // The GDAL type name loses its prefix, so GDT_Byte becomes "Byte". Datasets with no bands
        // report "?".
        string dataType = ds.RasterCount > 0 ? ds.GetRasterBand(1).DataType.ToString().Replace("GDT_", "") : "?";

        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(wkt)) problems.Add(UiText.T("Koordinat sistemi tanımlı değil — CRS atayın.",
                                                                 "No coordinate system defined — assign a CRS."));
        if (!geotiffGeoreferenced) problems.Add(UiText.T("Coğrafi referans yok — konumlandırma yapılamaz.",
                                                        "No georeference — the raster cannot be positioned."));
        if (needsOvr) problems.Add(UiText.T("Overview yok — hızlı görüntüleme için oluşturulacak.",
                                            "No overviews — they will be built for fast display."));

        // Ok needs both a CRS and a georeference. Missing overviews only add a message and never
        // make Ok false.
        return new RasterChecks(
            Ok: string.IsNullOrWhiteSpace(wkt) == false && geotiffGeoreferenced,
            Width: ds.RasterXSize,
            Height: ds.RasterYSize,
            Bands: ds.RasterCount,
            HasCrs: !string.IsNullOrWhiteSpace(wkt),
            Epsg: epsg,
            HasGeoreference: geotiffGeoreferenced,
            OverviewLevels: ovr,
            OverviewsRecommended: needsOvr,
            Engine: $"{Name}/{dataType}",
            Message: problems.Count == 0 ? null : string.Join(" ", problems));
    }

    /// <summary>
    /// Stratejik overview üretimi. Sınırlı ayar: piramit =2/4..,
    /// sıkıştırma Deflate, BigTIFF IF_SAFER. Hata olursa sessizce geçilir.
    /// </summary>
    public void Prepare(string path)
    {
        GdalEnvironment.EnsureInitialized();
        if (!GdalEnvironment.Available) return;
        try
        {
            using Dataset ds = Gdal.Open(path, Access.GA_ReadOnly);
            if (ds.RasterCount == 0) return;
            int ovr = ds.GetRasterBand(1).GetOverviewCount();
            long pixels = (long)ds.RasterXSize * ds.RasterYSize;
            // This uses the same test as Inspect's needsOvr, so overviews are built only when
            // Inspect would recommend them.
            if (ovr > 0 || pixels <= OverviewPixelThreshold) return;

            var levels = new List<int>();
            int max = Math.Max(ds.RasterXSize, ds.RasterYSize);
            // Factors double while the larger dimension divided by the factor stays above 256, up
            // to 4096. With max 10000 the levels are 2, 4, 8, 16 and 32, because 10000/64 = 156
            // stops the loop.
            for (int f = 2; max / f > 256 && f <= 4096; f *= 2) levels.Add(f);
            if (levels.Count == 0) levels.Add(2);

            // These options are process-wide GDAL settings and must be set before BuildOverviews
            // reads them.
            Gdal.SetConfigOption("COMPRESS_OVERVIEW", "DEFLATE");
            Gdal.SetConfigOption("BIGTIFF_OVERVIEW", "IF_SAFER");
            ds.BuildOverviews("AVERAGE", levels.ToArray(), null, null);
        }
        catch
        {
            // Lock / salt-okunur → uyarı zaten Inspect'te.
        }
    }

    /// <summary>
    /// Kaynak yolu + değişiklik zamanı + ayar imzası başına önbelleğe alınan render planı;
    /// tüm pan/zoom pencereleri arasında yeniden kullanılır.
    /// Render modu: Palette (color table LUT'u), Gray veya RGB.
    /// </summary>
    private static readonly ConcurrentDictionary<string, RenderPlan> PlanCache = new();

    /// <summary>
    /// An entry is keyed by path, write time and settings signature. A changed file therefore gets
    /// a new key, while its older entries stay in the dictionary.
    /// </summary>
    private sealed record RenderPlan(
        RenderMode Mode,
        int[] Bands,                 // 1-tabanlı dataset indeksleri
        double[] Min, double[] Scale, // per-band min and 255/(max-min) (Gray/Rgb)
        bool HasNoData, double NoData,
        int SrcAlphaBand,            // >0 → warp dstalpha kullanmadan, kaynak bandı birebir
        byte[] PaletteLut,           // Palette: paletteIndex → r,g,b,alpha (4B/entry)
        int PaletteCount,
        bool HasTransparentColor, byte TcR, byte TcG, byte TcB);

    private enum RenderMode { Rgb, Gray, Palette }

    /// <summary>
    /// Returns null for non-positive sizes, an unavailable GDAL, a file that will not open, or a
    /// failed warp.
    /// </summary>
    public RasterTile? ReadWindow(string path, BoundingBox bbox, int width, int height, RasterSettings? options = null)
    {
        GdalEnvironment.EnsureInitialized();
        if (!GdalEnvironment.Available || width <= 0 || height <= 0) return null;
        using Dataset src = Gdal.Open(path, Access.GA_ReadOnly);
        if (src is null) return null;

        RenderPlan plan = GetPlan(path, src, options);
        // The "R" round-trip format with the invariant culture keeps '.' as the decimal separator
        // whatever the process locale is.
        string ci(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        // Palette mode forces nearest resampling, because interpolating palette indices would
        // produce indices for unrelated colours.
        var args = new List<string>
        {
            "-of", "MEM", "-t_srs", $"EPSG:{bbox.Srid}",
            "-te", ci(bbox.MinX), ci(bbox.MinY), ci(bbox.MaxX), ci(bbox.MaxY),
            "-ts", width.ToString(CultureInfo.InvariantCulture), height.ToString(CultureInfo.InvariantCulture),
            "-r", plan.Mode == RenderMode.Palette ? "near" : ResamplingName(options?.Resampling ?? RasterResampling.Bilinear),
        };
        // A source without a CRS can still be warped when the settings declare an EPSG code.
        if (string.IsNullOrWhiteSpace(src.GetProjectionRef()) && options?.DeclaredEpsg is int declaredEpsg)
        { args.Add("-s_srs"); args.Add($"EPSG:{declaredEpsg}"); }
        // Without a source alpha band, -dstalpha appends an alpha band as the last output band,
        // marking pixels the source covers. Compose relies on this band.
        if (plan.SrcAlphaBand <= 0) args.Add("-dstalpha");
        // Pixels equal to the nodata value are skipped by the warp, so they stay transparent in
        // the alpha band.
        if (plan.HasNoData) { args.Add("-srcnodata"); args.Add(ci(plan.NoData)); }

        using var opts = new GDALWarpAppOptions(args.ToArray());
        using Dataset? outDs = Gdal.Warp("", new[] { src }, opts, null, null);
        if (outDs is null) return null;
        return Compose(outDs, plan, width, height);
    }

    private static RenderPlan GetPlan(string path, Dataset src, RasterSettings? options)
    {
        // The plan is built from whichever dataset is open the first time the key is seen.
        // GetOrAdd may run BuildPlan more than once under contention, but only one result is
        // stored.
        string key = $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}|{options?.Signature()}";
        return PlanCache.GetOrAdd(key,_=> BuildPlan(src, options));
    }

    /// <summary>
    /// Asks GDAL for approximate statistics, computing them if needed. On failure or an exception,
    /// the caller gets false with min 0 and max 255.
    /// </summary>
    private static bool TryStats(Band band, out double min, out double max)
    {
        min = 0; max = 255;
        try
        {
            if (band.GetStatistics(1, 1, out min, out max, out _, out _) == CPLErr.CE_None) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Accepts six hex digits with an optional leading '#', so "#FF8000" gives 255, 128, 0. Non-hex
    /// text makes Convert throw, and the method returns false.
    /// </summary>
    private static bool TryParseColor(string? hex, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        string h = hex.TrimStart('#');
        if (h.Length != 6) return false;
        try
        {
            r = Convert.ToByte(h.Substring(0, 2), 16);
            g = Convert.ToByte(h.Substring(2, 2), 16);
            b = Convert.ToByte(h.Substring(4, 2), 16);
            return true;
        }
        catch { return false; }
    }

    private static RasterTile Compose(Dataset outDs, RenderPlan plan, int w, int h)
    {
        int bands = outDs.RasterCount;
        int n = w * h;
        byte[] rgba = new byte[n * 4];
        byte[]? alpha = null;
        // Prefers the plan's source alpha band. Otherwise it uses the last output band, which is
        // the band -dstalpha added.
        int aBand = plan.SrcAlphaBand > 0 ? plan.SrcAlphaBand : (bands >= 1 ? bands : -1);
        if (aBand > 0)
        {
            alpha = new byte[n];
            outDs.GetRasterBand(aBand).ReadRaster(0, 0, w, h, alpha, w, h, 0, 0);
        }

        if (plan.Mode == RenderMode.Palette)
        {
            byte[] idx = new byte[n];
            outDs.GetRasterBand(1).ReadRaster(0, 0, w, h, idx, w, h, 0, 0);
            for (int i = 0; i < n; i++)
            {
                // Indices beyond the palette are clamped to the last entry. Each LUT entry takes 4
                // bytes, so index 5 starts at offset 20.
                int li = Math.Min(idx[i], plan.PaletteCount - 1) * 4;
                int p = i * 4;
                byte r = plan.PaletteLut[li], g = plan.PaletteLut[li + 1], bb = plan.PaletteLut[li + 2];
                byte a = plan.PaletteLut[li + 3];
                rgba[p] = r; rgba[p + 1] = g; rgba[p + 2] = bb;
                // Colours within ±8 of the transparent colour on every channel become fully
                // transparent. Otherwise the palette alpha is scaled by the warp alpha, so a=255
                // with alpha 128 gives 128.
                rgba[p + 3] = (plan.HasTransparentColor && Math.Abs(r - plan.TcR) <= 8 &&
                               Math.Abs(g - plan.TcG) <= 8 && Math.Abs(bb - plan.TcB) <= 8)
                              ? (byte)0
                              : (alpha is null ? a : (byte)(a * alpha[i] / 255));
            }
            return new RasterTile(w, h, rgba);
        }

        // Bands are read as float so any source data type can go through the same min/scale
        // stretch.
        float[][] b = new float[plan.Bands.Length][];
        for (int k = 0; k < plan.Bands.Length; k++)
        {
            b[k] = new float[n];
            outDs.GetRasterBand(plan.Bands[k]).ReadRaster(0, 0, w, h, b[k], w, h, 0, 0);
        }
        for (int i = 0; i < n; i++)
        {
            byte r, g, bb;
            // RGB mode needs three plan bands, while Gray takes the first band and copies it into
            // all three channels.
            if (plan.Mode == RenderMode.Rgb)
            { r = Stretch(b[0][i], plan.Min[0], plan.Scale[0]); g = Stretch(b[1][i], plan.Min[1], plan.Scale[1]); bb = Stretch(b[2][i], plan.Min[2], plan.Scale[2]); }
            else
            { byte v = Stretch(b[0][i], plan.Min[0], plan.Scale[0]); r = g = bb = v; }
            int p = i * 4;
            rgba[p] = r; rgba[p + 1] = g; rgba[p + 2] = bb;
            // Without an alpha band every non-transparent pixel is opaque.
            rgba[p + 3] = (plan.HasTransparentColor && Math.Abs(r - plan.TcR) <= 8 &&
                           Math.Abs(g - plan.TcG) <= 8 && Math.Abs(bb - plan.TcB) <= 8)
                          ? (byte)0
                          : (alpha is not null ? alpha[i] : (byte)255);
        }
        return new RasterTile(w, h, rgba);
    }

    /// <summary>
    /// The same ±8-per-channel test that Compose writes inline.
    /// </summary>
    private static bool TransparentHit(RenderPlan plan, byte r, byte g, byte b)
        => plan.HasTransparentColor && Math.Abs(r - plan.TcR) <= 8 && Math.Abs(g - plan.TcG) <= 8 && Math.Abs(b - plan.TcB) <= 8;

    /// <summary>
    /// With min 100 and scale 255/300 = 0.85, v = 250 gives 127.5, which the cast truncates to 127.
    /// Values below min clamp to 0, and values above max clamp to 255.
    /// </summary>
    private static byte Stretch(double v, double min, double scale) =>
        (byte)Math.Clamp((v - min) * scale, 0d, 255d);

    /// <summary>
    /// Any resampling value not listed, including Bilinear, maps to "bilinear".
    /// </summary>
    private static string ResamplingName(RasterResampling r) => r switch
    {
        RasterResampling.Nearest => "near",
        RasterResampling.Cubic => "cubic",
        RasterResampling.CubicSpline => "cubicspline",
        RasterResampling.Lanczos => "lanczos",
        RasterResampling.Average => "average",
        RasterResampling.Mode => "mode",
        _ => "bilinear",
    };

    /// <summary>
    /// Dataset'in 4326 bbox'una çöz — geotransform'daki 4 köşeyi 4326'ya çevir.
    /// </summary>
    public BoundingBox? Wgs84Extent(string path, RasterSettings? options = null)
    {
        // Returns null when the file has no CRS and no EPSG code is declared.
        GdalEnvironment.EnsureInitialized();
        using Dataset ds = Gdal.Open(path, Access.GA_ReadOnly);
        string wkt = ds.GetProjectionRef();
        using var src = new SpatialReference("");
        if (!string.IsNullOrWhiteSpace(wkt)) src.ImportFromWkt(ref wkt);
        else if (options?.DeclaredEpsg is int declaredEpsg) src.ImportFromEPSG(declaredEpsg);
        else return null;

        double[] gt = new double[6];
        ds.GetGeoTransform(gt);
        int w = ds.RasterXSize, h = ds.RasterYSize;
        using var dst = new SpatialReference("");
        dst.ImportFromEPSG(4326);
        // Eksen sırası geleneksel GIS düzeni (X/Y, lon/lat) olarak zorlanır.
        try { src.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER); } catch { }
        try { dst.SetAxisMappingStrategy(AxisMappingStrategy.OAMS_TRADITIONAL_GIS_ORDER); } catch { }
        using var ct = new CoordinateTransformation(src, dst);

        (double x, double y)[] corners =
        {
            (0, 0), (w, 0), (0, h), (w, h),
        };
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        // Using w and h instead of w-1 and h-1 gives the outer pixel edges. With
        // gt=(500000,10,0,4500000,0,-10) and a 1000×800 raster, x spans 500000–510000 and y spans
        // 4492000–4500000 before reprojection. Only the four corners are transformed, so curved
        // edges after reprojection are not sampled.
        foreach (var (ix, iy) in corners)
        {
            double px = gt[0] + ix * gt[1] + iy * gt[2];
            double py = gt[3] + ix * gt[4] + iy * gt[5];
            double[] tp = new double[3];
            ct.TransformPoint(tp, px, py, 0);
            minX = Math.Min(minX, tp[0]); maxX = Math.Max(maxX, tp[0]);
            minY = Math.Min(minY, tp[1]); maxY = Math.Max(maxY, tp[1]);
        }
        return new BoundingBox(minX, minY, maxX, maxY, 4326);
    }

    /// <summary>
    /// After auto-identification, the root authority code is parsed as an integer. A missing or
    /// non-numeric code, or any exception, gives null.
    /// </summary>
    private static int? EpsgOf(string wkt)
    {
        if (string.IsNullOrWhiteSpace(wkt)) return null;
        try
        {
            using var sr = new SpatialReference(wkt);
            sr.AutoIdentifyEPSG();
            return int.TryParse(sr.GetAuthorityCode(null), out int code) ? code : null;
        }
        catch { return null; }
    }
}
