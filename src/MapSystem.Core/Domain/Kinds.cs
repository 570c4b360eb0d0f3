/*
 * Enumerations that name the kinds of data store, the kinds of layer, and the modes for raster
 * overviews, contrast and resampling.
 */
namespace MapSystem.Core.Domain;

public enum DataStoreKind
{
    Unknown,
    PostGis,
    SqlServer,
    Oracle,
    GeoPackage,
    Shapefile,
    FlatGeobuf,
    Cog,
    WfsProxy,
    WmsProxy
}

public enum LayerKind
{
    Vector,
    Raster,
    ThreeD
}

public enum OverviewMode
{
    Auto,
    Off
}

public enum RasterContrast
{
    Auto,
    None,
    Manual
}

public enum RasterResampling
{
    Nearest,
    Bilinear,
    Cubic,
    CubicSpline,
    Lanczos,
    Average,
    Mode
}
