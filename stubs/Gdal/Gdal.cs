// Stand-in for the OSGeo.GDAL .NET binding (no package is served here): only the members that
// MapSystem calls, each passed to Debian's GDAL C library (libgdal.so.32), so the work is GDAL's own.
// Failures throw ApplicationException with GDAL's last error message.
using System.Runtime.InteropServices;

namespace OSGeo.GDAL;

/// <summary>Dataset open mode.</summary>
public enum Access { GA_ReadOnly = 0 }

/// <summary>GDAL error class; CE_None means success.</summary>
public enum CPLErr { CE_None = 0 }

/// <summary>Pixel data types (GDAL's GDALDataType values).</summary>
public enum DataType
{
    GDT_Unknown = 0, GDT_Byte = 1, GDT_UInt16 = 2, GDT_Int16 = 3, GDT_UInt32 = 4, GDT_Int32 = 5,
    GDT_Float32 = 6, GDT_Float64 = 7, GDT_CInt16 = 8, GDT_CInt32 = 9, GDT_CFloat32 = 10, GDT_CFloat64 = 11,
    GDT_UInt64 = 12, GDT_Int64 = 13, GDT_Int8 = 14
}

/// <summary>Band colour interpretation (GDAL's GDALColorInterp values).</summary>
public enum ColorInterp { GCI_PaletteIndex = 2, GCI_AlphaBand = 6 }

/// <summary>Process-wide GDAL calls.</summary>
public static class Gdal
{
    /// <summary>Registers all drivers.</summary>
    public static void AllRegister() => GdalNative.GDALAllRegister();

    /// <summary>Sets a process-wide configuration option.</summary>
    public static void SetConfigOption(string key, string? value) => GdalNative.CPLSetConfigOption(key, value);

    /// <summary>Opens a dataset; throws when GDAL cannot open it.</summary>
    public static Dataset Open(string path, Access access)
    {
        GdalNative.CPLErrorReset();
        var h = GdalNative.GDALOpen(path, (int)access);
        return h == IntPtr.Zero ? throw new ApplicationException(GdalNative.LastError($"Cannot open '{path}'")) : new Dataset(h);
    }

    /// <summary>gdalwarp: warps the sources into a new dataset at <paramref name="dest"/> (format and
    /// window from the options). The progress callback is not supported and must be null.</summary>
    public static Dataset Warp(string dest, Dataset[] sources, GDALWarpAppOptions options, Delegate? callback, string? callbackData)
    {
        GdalNative.CPLErrorReset();
        var h = GdalNative.GDALWarp(dest, IntPtr.Zero, sources.Length, sources.Select(s => s.Handle).ToArray(),
            options.Handle, out _);
        return h == IntPtr.Zero ? throw new ApplicationException(GdalNative.LastError("gdalwarp failed")) : new Dataset(h);
    }
}

/// <summary>An open GDAL dataset; disposing closes it.</summary>
public sealed class Dataset : IDisposable
{
    internal IntPtr Handle { get; private set; }

    internal Dataset(IntPtr handle) => Handle = handle;

    /// <summary>Raster width in pixels.</summary>
    public int RasterXSize => GdalNative.GDALGetRasterXSize(Handle);

    /// <summary>Raster height in pixels.</summary>
    public int RasterYSize => GdalNative.GDALGetRasterYSize(Handle);

    /// <summary>Number of bands.</summary>
    public int RasterCount => GdalNative.GDALGetRasterCount(Handle);

    /// <summary>The CRS as WKT; empty when the dataset has none.</summary>
    public string GetProjectionRef() => Marshal.PtrToStringUTF8(GdalNative.GDALGetProjectionRef(Handle)) ?? "";

    /// <summary>Fills the 6-element affine transform (identity when the dataset has none).</summary>
    public CPLErr GetGeoTransform(double[] transform) => (CPLErr)GdalNative.GDALGetGeoTransform(Handle, transform);

    /// <summary>Number of ground control points.</summary>
    public int GetGCPCount() => GdalNative.GDALGetGCPCount(Handle);

    /// <summary>The 1-based band.</summary>
    public Band GetRasterBand(int band)
    {
        var h = GdalNative.GDALGetRasterBand(Handle, band);
        return h == IntPtr.Zero ? throw new ApplicationException(GdalNative.LastError($"No band {band}")) : new Band(h);
    }

    /// <summary>Builds overviews of all bands at the given decimation levels. The progress callback is
    /// not supported and must be null.</summary>
    public int BuildOverviews(string resampling, int[] levels, Delegate? callback, string? callbackData)
    {
        var err = GdalNative.GDALBuildOverviews(Handle, resampling, levels.Length, levels, 0, null, IntPtr.Zero, IntPtr.Zero);
        return err == 0 ? 0 : throw new ApplicationException(GdalNative.LastError("Building overviews failed"));
    }

    /// <summary>Closes the dataset (flushing a written file).</summary>
    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
            GdalNative.GDALClose(Handle);
        Handle = IntPtr.Zero;
    }
}

/// <summary>A band of a dataset; owned by the dataset.</summary>
public sealed class Band
{
    private readonly IntPtr _h;

    internal Band(IntPtr handle) => _h = handle;

    /// <summary>The band's pixel type.</summary>
    public DataType DataType => (DataType)GdalNative.GDALGetRasterDataType(_h);

    /// <summary>Number of overview levels.</summary>
    public int GetOverviewCount() => GdalNative.GDALGetOverviewCount(_h);

    /// <summary>The band's colour interpretation.</summary>
    public ColorInterp GetRasterColorInterpretation() => (ColorInterp)GdalNative.GDALGetRasterColorInterpretation(_h);

    /// <summary>The band's colour table, or null.</summary>
    public ColorTable? GetRasterColorTable()
    {
        var h = GdalNative.GDALGetRasterColorTable(_h);
        return h == IntPtr.Zero ? null : new ColorTable(h);
    }

    /// <summary>The band's description (empty when unset).</summary>
    public string GetDescription() => Marshal.PtrToStringUTF8(GdalNative.GDALGetDescription(_h)) ?? "";

    /// <summary>The NoData value; <paramref name="hasValue"/> is 0 when the band declares none.</summary>
    public void GetNoDataValue(out double value, out int hasValue) => value = GdalNative.GDALGetRasterNoDataValue(_h, out hasValue);

    /// <summary>Band statistics, approximate and/or computed when asked.</summary>
    public CPLErr GetStatistics(int approxOk, int force, out double min, out double max, out double mean, out double stdDev)
        => (CPLErr)GdalNative.GDALGetRasterStatistics(_h, approxOk, force, out min, out max, out mean, out stdDev);

    /// <summary>Reads a window, resampled to bufW×bufH, as bytes.</summary>
    public CPLErr ReadRaster(int x, int y, int w, int h, byte[] buffer, int bufW, int bufH, int pixelSpace, int lineSpace)
        => Checked(GdalNative.GDALRasterIO(_h, 0, x, y, w, h, buffer, bufW, bufH, (int)DataType.GDT_Byte, pixelSpace, lineSpace));

    /// <summary>Reads a window, resampled to bufW×bufH, as 32-bit floats.</summary>
    public CPLErr ReadRaster(int x, int y, int w, int h, float[] buffer, int bufW, int bufH, int pixelSpace, int lineSpace)
        => Checked(GdalNative.GDALRasterIOFloat(_h, 0, x, y, w, h, buffer, bufW, bufH, (int)DataType.GDT_Float32, pixelSpace, lineSpace));

    private static CPLErr Checked(int err) =>
        err == 0 ? CPLErr.CE_None : throw new ApplicationException(GdalNative.LastError("Reading the band failed"));
}

/// <summary>A palette band's colour table; owned by the band.</summary>
public sealed class ColorTable
{
    private readonly IntPtr _h;

    internal ColorTable(IntPtr handle) => _h = handle;

    /// <summary>Number of entries.</summary>
    public int GetCount() => GdalNative.GDALGetColorEntryCount(_h);

    /// <summary>The entry at <paramref name="index"/>.</summary>
    public ColorEntry GetColorEntry(int index) => Marshal.PtrToStructure<ColorEntry>(GdalNative.GDALGetColorEntry(_h, index));
}

/// <summary>A colour table entry: c1..c4 are red, green, blue and alpha for an RGB table.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ColorEntry
{
    public short c1, c2, c3, c4;
}

/// <summary>Parsed gdalwarp command-line options; disposing frees them.</summary>
public sealed class GDALWarpAppOptions : IDisposable
{
    internal IntPtr Handle { get; private set; }

    /// <summary>Parses gdalwarp arguments; throws on an invalid list.</summary>
    public GDALWarpAppOptions(string[] options)
    {
        // NULL-terminated char** of UTF-8 strings, as the C API expects.
        var strings = options.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
        var argv = Marshal.AllocCoTaskMem(IntPtr.Size * (strings.Length + 1));
        try
        {
            for (int i = 0; i < strings.Length; i++)
                Marshal.WriteIntPtr(argv, i * IntPtr.Size, strings[i]);
            Marshal.WriteIntPtr(argv, strings.Length * IntPtr.Size, IntPtr.Zero);
            GdalNative.CPLErrorReset();
            Handle = GdalNative.GDALWarpAppOptionsNew(argv, IntPtr.Zero);
        }
        finally
        {
            foreach (var s in strings)
                Marshal.FreeCoTaskMem(s);
            Marshal.FreeCoTaskMem(argv);
        }
        if (Handle == IntPtr.Zero)
            throw new ApplicationException(GdalNative.LastError("Invalid gdalwarp options"));
    }

    /// <summary>Frees the options.</summary>
    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
            GdalNative.GDALWarpAppOptionsFree(Handle);
        Handle = IntPtr.Zero;
    }
}
