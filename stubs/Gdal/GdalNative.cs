// Stand-in for the OSGeo.GDAL / OSGeo.OSR .NET bindings (no package is served here): the entry
// points of Debian's GDAL C library (libgdal32) that the stand-in classes pass their calls to.
// Strings go in as UTF-8 (the default marshalling on Linux).
using System.Runtime.InteropServices;

namespace OSGeo.GDAL;

/// <summary>P/Invoke declarations of the GDAL/OGR-SRS C API used by the stand-in classes.</summary>
internal static class GdalNative
{
    private const string Lib = "libgdal.so.32";

    [DllImport(Lib)] internal static extern void GDALAllRegister();
    [DllImport(Lib)] internal static extern void CPLSetConfigOption(string key, string? value);
    [DllImport(Lib)] internal static extern IntPtr CPLGetLastErrorMsg();
    [DllImport(Lib)] internal static extern void CPLErrorReset();
    [DllImport(Lib)] internal static extern void VSIFree(IntPtr p);

    [DllImport(Lib)] internal static extern IntPtr GDALOpen(string path, int access);
    [DllImport(Lib)] internal static extern void GDALClose(IntPtr ds);
    [DllImport(Lib)] internal static extern IntPtr GDALGetProjectionRef(IntPtr ds);
    [DllImport(Lib)] internal static extern int GDALGetGeoTransform(IntPtr ds, [Out] double[] gt);
    [DllImport(Lib)] internal static extern int GDALGetGCPCount(IntPtr ds);
    [DllImport(Lib)] internal static extern int GDALGetRasterCount(IntPtr ds);
    [DllImport(Lib)] internal static extern int GDALGetRasterXSize(IntPtr ds);
    [DllImport(Lib)] internal static extern int GDALGetRasterYSize(IntPtr ds);
    [DllImport(Lib)] internal static extern IntPtr GDALGetRasterBand(IntPtr ds, int band);
    [DllImport(Lib)] internal static extern int GDALBuildOverviews(IntPtr ds, string resampling, int count, int[] levels,
        int bandCount, int[]? bands, IntPtr progress, IntPtr progressData);

    [DllImport(Lib)] internal static extern int GDALGetOverviewCount(IntPtr band);
    [DllImport(Lib)] internal static extern int GDALGetRasterDataType(IntPtr band);
    [DllImport(Lib)] internal static extern int GDALGetRasterColorInterpretation(IntPtr band);
    [DllImport(Lib)] internal static extern double GDALGetRasterNoDataValue(IntPtr band, out int hasNoData);
    [DllImport(Lib)] internal static extern IntPtr GDALGetRasterColorTable(IntPtr band);
    [DllImport(Lib)] internal static extern int GDALGetColorEntryCount(IntPtr table);
    [DllImport(Lib)] internal static extern IntPtr GDALGetColorEntry(IntPtr table, int index);
    [DllImport(Lib)] internal static extern IntPtr GDALGetDescription(IntPtr obj);
    [DllImport(Lib)] internal static extern int GDALGetRasterStatistics(IntPtr band, int approxOk, int force,
        out double min, out double max, out double mean, out double stdDev);
    [DllImport(Lib)] internal static extern int GDALRasterIO(IntPtr band, int rwFlag, int x, int y, int w, int h,
        byte[] buffer, int bufW, int bufH, int bufType, int pixelSpace, int lineSpace);
    [DllImport(Lib, EntryPoint = "GDALRasterIO")] internal static extern int GDALRasterIOFloat(IntPtr band, int rwFlag, int x, int y, int w, int h,
        float[] buffer, int bufW, int bufH, int bufType, int pixelSpace, int lineSpace);

    [DllImport(Lib)] internal static extern IntPtr GDALWarpAppOptionsNew(IntPtr argv, IntPtr forBinary);
    [DllImport(Lib)] internal static extern void GDALWarpAppOptionsFree(IntPtr options);
    [DllImport(Lib)] internal static extern IntPtr GDALWarp(string dest, IntPtr dstDs, int srcCount, IntPtr[] srcDs,
        IntPtr options, out int usageError);

    [DllImport(Lib)] internal static extern IntPtr OSRNewSpatialReference(string? wkt);
    [DllImport(Lib)] internal static extern void OSRRelease(IntPtr srs);
    [DllImport(Lib)] internal static extern int OSRImportFromWkt(IntPtr srs, ref IntPtr wkt);
    [DllImport(Lib)] internal static extern int OSRImportFromEPSG(IntPtr srs, int code);
    [DllImport(Lib)] internal static extern void OSRSetAxisMappingStrategy(IntPtr srs, int strategy);
    [DllImport(Lib)] internal static extern int OSRAutoIdentifyEPSG(IntPtr srs);
    [DllImport(Lib)] internal static extern IntPtr OSRGetAuthorityCode(IntPtr srs, string? targetKey);
    [DllImport(Lib)] internal static extern int OSRIsGeographic(IntPtr srs);
    [DllImport(Lib)] internal static extern double OSRGetLinearUnits(IntPtr srs, IntPtr name);
    [DllImport(Lib)] internal static extern int OSRExportToWkt(IntPtr srs, out IntPtr wkt);
    [DllImport(Lib)] internal static extern IntPtr OSRGetCRSInfoListFromDatabase(string authName, IntPtr parameters, out int count);
    [DllImport(Lib)] internal static extern void OSRDestroyCRSInfoList(IntPtr list);
    [DllImport(Lib)] internal static extern IntPtr OCTNewCoordinateTransformation(IntPtr src, IntPtr dst);
    [DllImport(Lib)] internal static extern void OCTDestroyCoordinateTransformation(IntPtr ct);
    [DllImport(Lib)] internal static extern int OCTTransform(IntPtr ct, int count, double[] x, double[] y, double[] z);

    /// <summary>GDAL's last error message, for the exceptions the stand-in throws.</summary>
    internal static string LastError(string what)
    {
        var msg = Marshal.PtrToStringUTF8(CPLGetLastErrorMsg());
        return string.IsNullOrEmpty(msg) ? what : $"{what}: {msg}";
    }
}
