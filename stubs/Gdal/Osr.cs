// Stand-in for the OSGeo.OSR .NET binding (no package is served here): only the members that
// MapSystem calls, each passed to Debian's GDAL C library (libgdal.so.32) and its PROJ database.
// Failures throw ApplicationException with GDAL's last error message.
using System.Runtime.InteropServices;
using OSGeo.GDAL;

namespace OSGeo.OSR;

/// <summary>How a CRS's axes map onto x/y.</summary>
public enum AxisMappingStrategy { OAMS_TRADITIONAL_GIS_ORDER = 0 }

/// <summary>Kind of a CRS in the PROJ database (GDAL's OSRCRSType values).</summary>
public enum CRSType { OSR_CRS_TYPE_GEOGRAPHIC_2D = 0, OSR_CRS_TYPE_PROJECTED = 3 }

/// <summary>A coordinate reference system; disposing releases it.</summary>
public sealed class SpatialReference : IDisposable
{
    internal IntPtr Handle { get; private set; }

    /// <summary>An empty CRS for "", otherwise one read from WKT.</summary>
    public SpatialReference(string wkt)
    {
        GdalNative.CPLErrorReset();
        Handle = GdalNative.OSRNewSpatialReference(wkt);
        if (Handle == IntPtr.Zero)
            throw new ApplicationException(GdalNative.LastError("Invalid WKT"));
    }

    /// <summary>Reads the CRS from WKT; on return <paramref name="wkt"/> holds the unread rest.</summary>
    public int ImportFromWkt(ref string wkt)
    {
        var start = Marshal.StringToCoTaskMemUTF8(wkt);
        var p = start;
        try
        {
            var err = GdalNative.OSRImportFromWkt(Handle, ref p);
            wkt = Marshal.PtrToStringUTF8(p) ?? "";
            return err == 0 ? 0 : throw new ApplicationException(GdalNative.LastError("Invalid WKT"));
        }
        finally { Marshal.FreeCoTaskMem(start); }
    }

    /// <summary>Reads the CRS from the PROJ database; returns 0 on success.</summary>
    public int ImportFromEPSG(int code) => GdalNative.OSRImportFromEPSG(Handle, code);

    /// <summary>Sets how axes map onto x/y.</summary>
    public void SetAxisMappingStrategy(AxisMappingStrategy strategy) => GdalNative.OSRSetAxisMappingStrategy(Handle, (int)strategy);

    /// <summary>Sets the EPSG authority code when the CRS matches one; returns 0 on success.</summary>
    public int AutoIdentifyEPSG() => GdalNative.OSRAutoIdentifyEPSG(Handle);

    /// <summary>The authority code of the node <paramref name="targetKey"/> (null: the root).</summary>
    public string? GetAuthorityCode(string? targetKey) => Marshal.PtrToStringUTF8(GdalNative.OSRGetAuthorityCode(Handle, targetKey));

    /// <summary>1 for a geographic CRS, else 0.</summary>
    public int IsGeographic() => GdalNative.OSRIsGeographic(Handle);

    /// <summary>Metres per linear unit.</summary>
    public double GetLinearUnits() => GdalNative.OSRGetLinearUnits(Handle, IntPtr.Zero);

    /// <summary>Exports the CRS as WKT; returns 0 on success.</summary>
    public int ExportToWkt(out string wkt, string[]? options)
    {
        var err = GdalNative.OSRExportToWkt(Handle, out var p);
        wkt = Marshal.PtrToStringUTF8(p) ?? "";
        GdalNative.VSIFree(p);
        return err;
    }

    /// <summary>Releases the CRS.</summary>
    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
            GdalNative.OSRRelease(Handle);
        Handle = IntPtr.Zero;
    }
}

/// <summary>A transformation between two CRSs; disposing destroys it.</summary>
public sealed class CoordinateTransformation : IDisposable
{
    private IntPtr _h;

    /// <summary>Creates the transformation; throws when PROJ finds none.</summary>
    public CoordinateTransformation(SpatialReference src, SpatialReference dst)
    {
        GdalNative.CPLErrorReset();
        _h = GdalNative.OCTNewCoordinateTransformation(src.Handle, dst.Handle);
        if (_h == IntPtr.Zero)
            throw new ApplicationException(GdalNative.LastError("No coordinate transformation"));
    }

    /// <summary>Transforms one point; <paramref name="result"/> receives x, y, z.</summary>
    public void TransformPoint(double[] result, double x, double y, double z)
    {
        double[] xs = { x }, ys = { y }, zs = { z };
        if (GdalNative.OCTTransform(_h, 1, xs, ys, zs) == 0)
            throw new ApplicationException(GdalNative.LastError("Point transformation failed"));
        result[0] = xs[0]; result[1] = ys[0]; result[2] = zs[0];
    }

    /// <summary>Destroys the transformation.</summary>
    public void Dispose()
    {
        if (_h != IntPtr.Zero)
            GdalNative.OCTDestroyCoordinateTransformation(_h);
        _h = IntPtr.Zero;
    }
}

/// <summary>One CRS of the PROJ database.</summary>
public sealed class CRSInfo
{
    public string code, name;
    public CRSType type;
    public bool deprecated, bbox_valid;
    public double west_lon_degree, south_lat_degree, east_lon_degree, north_lat_degree;
}

/// <summary>The CRS list read from the PROJ database; disposing frees it.</summary>
public sealed class CRSInfoList : IDisposable
{
    // The C API's OSRCRSInfo, field for field.
    [StructLayout(LayoutKind.Sequential)]
    private struct Native
    {
        public IntPtr AuthName, Code, Name;
        public int Type, Deprecated, BboxValid;
        public double West, South, East, North;
        public IntPtr AreaName, ProjectionMethod;
    }

    private IntPtr _list;

    internal CRSInfoList(IntPtr list) => _list = list;

    /// <summary>The entry at <paramref name="index"/>.</summary>
    public CRSInfo this[int index]
    {
        get
        {
            var n = Marshal.PtrToStructure<Native>(Marshal.ReadIntPtr(_list, index * IntPtr.Size));
            return new CRSInfo
            {
                code = Marshal.PtrToStringUTF8(n.Code), name = Marshal.PtrToStringUTF8(n.Name), type = (CRSType)n.Type,
                deprecated = n.Deprecated != 0, bbox_valid = n.BboxValid != 0,
                west_lon_degree = n.West, south_lat_degree = n.South, east_lon_degree = n.East, north_lat_degree = n.North,
            };
        }
    }

    /// <summary>Frees the list.</summary>
    public void Dispose()
    {
        if (_list != IntPtr.Zero)
            GdalNative.OSRDestroyCRSInfoList(_list);
        _list = IntPtr.Zero;
    }
}

/// <summary>Process-wide OSR calls.</summary>
public static class Osr
{
    /// <summary>Lists the CRSs of an authority (e.g. "EPSG") from the PROJ database.</summary>
    public static CRSInfoList GetCRSInfoListFromDatabase(string authName, out int count)
    {
        GdalNative.CPLErrorReset();
        var list = GdalNative.OSRGetCRSInfoListFromDatabase(authName, IntPtr.Zero, out count);
        return list == IntPtr.Zero ? throw new ApplicationException(GdalNative.LastError("No CRS list")) : new CRSInfoList(list);
    }
}
