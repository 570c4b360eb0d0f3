using System.Globalization;
using MapSystem.Core.Domain;
using OSGeo.OSR;

namespace MapSystem.DataStores.Files.Raster.Gdal;

using OSGeo.GDAL;

/// <summary>
/// Coverage (WCS) tarafı: veri kümesinin grid/CRS/bant tanımı ve istenen alt kümenin GeoTIFF
/// olarak çıkarılması (gdalwarp).
/// </summary>
public static class GdalCoverage
{
    /// <summary>Size, native geotransform, CRS and bands of the dataset.</summary>
    public static CoverageInfo Describe(string path, RasterSettings? options)
    {
        GdalEnvironment.EnsureInitialized();
        using Dataset ds = Gdal.Open(path, Access.GA_ReadOnly);
        double[] gt = new double[6];
        ds.GetGeoTransform(gt);

        // A raster without its own CRS takes the declared EPSG, as the render path does.
        string wkt = ds.GetProjectionRef();
        int? epsg = null;
        using var srs = new SpatialReference("");
        if (!string.IsNullOrWhiteSpace(wkt))
        {
            srs.ImportFromWkt(ref wkt);
            srs.AutoIdentifyEPSG();
            epsg = int.TryParse(srs.GetAuthorityCode(null), out int code) ? code : null;
        }
        else if (options?.DeclaredEpsg is int declared && srs.ImportFromEPSG(declared) == 0)
            epsg = declared;

        var bands = new List<CoverageBand>();
        for (int i = 1; i <= ds.RasterCount; i++)
        {
            Band band = ds.GetRasterBand(i);
            band.GetNoDataValue(out double noData, out int hasNoData);
            string name = band.GetDescription();
            bands.Add(new CoverageBand(string.IsNullOrWhiteSpace(name) ? $"Band{i}" : name,
                band.DataType.ToString().Replace("GDT_", ""), hasNoData != 0 ? noData : null));
        }
        return new CoverageInfo(ds.RasterXSize, ds.RasterYSize, gt, epsg, srs.IsGeographic() != 0, bands);
    }

    /// <summary>
    /// The requested subset (in its bbox's CRS), size and output CRS of the dataset as GeoTIFF
    /// bytes; steps the request leaves out keep the dataset's own values.
    /// </summary>
    public static byte[] Extract(string path, CoverageRequest request, RasterSettings? options)
    {
        GdalEnvironment.EnsureInitialized();
        using Dataset src = Gdal.Open(path, Access.GA_ReadOnly);
        string ci(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        var args = new List<string> { "-of", "GTiff" };
        if (string.IsNullOrWhiteSpace(src.GetProjectionRef()) && options?.DeclaredEpsg is int declaredEpsg)
        { args.Add("-s_srs"); args.Add($"EPSG:{declaredEpsg}"); }
        if (request.OutputEpsg is int outEpsg)
        { args.Add("-t_srs"); args.Add($"EPSG:{outEpsg}"); }
        if (request.Subset is BoundingBox b)
            args.AddRange(new[] { "-te", ci(b.MinX), ci(b.MinY), ci(b.MaxX), ci(b.MaxY), "-te_srs", $"EPSG:{b.Srid}" });
        // gdalwarp keeps the aspect ratio for a size given as 0.
        if (request.Width is not null || request.Height is not null)
            args.AddRange(new[] { "-ts", (request.Width ?? 0).ToString(CultureInfo.InvariantCulture), (request.Height ?? 0).ToString(CultureInfo.InvariantCulture) });

        string tmp = Path.Combine(Path.GetTempPath(), $"coverage-{Guid.NewGuid():N}.tif");
        try
        {
            using (var opts = new GDALWarpAppOptions(args.ToArray()))
            using (Gdal.Warp(tmp, new[] { src }, opts, null, null))
            {
                // Closing the output dataset writes the file.
            }
            return File.ReadAllBytes(tmp);
        }
        finally
        {
            File.Delete(tmp);
        }
    }
}
