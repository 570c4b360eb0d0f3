namespace MapSystem.DataStores.Files.Raster;

/// <summary>
/// Decoded RGBA pixel data plus the affine transform mapping pixel (col,row) to world coords,
/// its CRS, and EPSG code.
/// </summary>
public sealed class RasterImage
{
    /// <summary>Pixel width of the buffer.</summary>
    public required int Width { get; init; }
    /// <summary>Pixel height of the buffer.</summary>
    public required int Height { get; init; }
    /// <summary>
    /// Non-premultiplied RGBA, Width*Height pixels, 4 bytes each, row-major, top row first;
    /// a pixel with A=0 is fully transparent.
    /// </summary>
    public required byte[] Rgba { get; init; }
    /// <summary>
    /// World coordinates are in the CRS described below, not necessarily lon/lat. In Rgba, pixel
    /// (col,row) starts at byte (row*Width + col)*4. With Width 256, pixel (3,2) starts at byte
    /// 2060.
    /// </summary>
    public required GeoTransform Transform { get; init; }
    /// <summary>
    /// Either CRS field may be null independently. Nothing in this type ties the WKT text to the
    /// EPSG code, so a consumer reading one cannot assume the other is present or matches it.
    /// </summary>
    public string? CrsWkt { get; init; }
    public int? Epsg { get; init; }
}

/// <summary>
/// Metadata-only view of a raster dataset: native dimensions, georeferencing, and CRS, without
/// decoding any pixel data.
/// </summary>
public sealed record RasterInfo(int Width, int Height, GeoTransform Transform, string? CrsWkt, int? Epsg);

/// <summary>
/// A decoded RGBA tile, possibly a window of a larger dataset rather than the full extent.
/// Carries no transform/CRS: the caller already knows the world extent it asked for.
/// </summary>
/// <param name="Width">Pixel width of this tile's RGBA buffer.</param>
/// <param name="Height">Pixel height of this tile's RGBA buffer.</param>
/// <param name="Rgba">Non-premultiplied RGBA, <c>Width * Height * 4</c> bytes, row-major, top row first.</param>
public sealed record RasterTile(int Width, int Height, byte[] Rgba);

/// <summary>
/// A georeferenced dataset a data store can read pixels/bounds/CRS from.
/// </summary>
public interface IRasterDataStore
{
    /// <summary>
    /// Decodes pixels for the given window (<paramref name="bbox"/>, EPSG:4326) into a
    /// <paramref name="width"/> x <paramref name="height"/> output buffer. Can return <c>null</c>
    /// when the window doesn't intersect anything this source holds.
    /// </summary>
    RasterTile? ReadWindow(Core.Domain.LayerConfig layer, Core.Domain.BoundingBox bbox, int width, int height);

    /// <summary>
    /// Bounding box of a raster file in EPSG:4326 WGS84, without decoding any pixels. Null when
    /// no geotransform could be determined.
    /// </summary>
    Core.Domain.BoundingBox? GetWgs84Extent(Core.Domain.LayerConfig layer);

    /// <summary>
    /// Exposes the dataset's coverage domain — dimensions, georeferencing, CRS, bands — without
    /// decoding any pixels. The default reports coverage as unavailable (null).
    /// </summary>
    CoverageInfo? DescribeCoverage(Core.Domain.LayerConfig layer) => null;

    /// <summary>
    /// Reads raster data for a coverage request and returns it encoded. The default returns null,
    /// meaning encoded coverage is not supported by this store.
    /// </summary>
    byte[]? ReadCoverage(Core.Domain.LayerConfig layer, CoverageRequest request) => null;
}

/// <summary>
/// Metadata for one <see cref="CoverageInfo"/> band.
/// </summary>
/// <param name="Name">Human-readable band name.</param>
/// <param name="DataType">Band data type name (e.g. "Byte", "Int16", "Float32").</param>
/// <param name="NoData">The band's NoData value, or null when the band declares none.</param>
public sealed record CoverageBand(string Name, string DataType, double? NoData);

/// <summary>
/// Dataset-domain metadata for a coverage: dimensions, native geotransform, CRS and bands.
/// </summary>
/// <param name="Width">Pixel width of the dataset.</param>
/// <param name="Height">Pixel height of the dataset.</param>
/// <param name="GeoTransform">The dataset's native 6-element geotransform array.</param>
/// <param name="Epsg">The dataset's EPSG code, or null when unknown.</param>
/// <param name="Geographic">True when the CRS is geographic.</param>
/// <param name="Bands">One entry per band, in band order.</param>
public sealed record CoverageInfo(int Width, int Height, double[] GeoTransform, int? Epsg, bool Geographic, IReadOnlyList<CoverageBand> Bands);

/// <summary>
/// Request parameters for an encoded coverage read. All optional members default to
/// "no subset/resize/reproject at that step".
/// </summary>
/// <param name="Subset">Optional subset window, EPSG:4326.</param>
/// <param name="Width">Optional output width; null keeps the window's native size.</param>
/// <param name="Height">Optional output height; null keeps the window's native size.</param>
/// <param name="OutputEpsg">Optional output CRS (EPSG code); null leaves the dataset's own CRS untouched.</param>
public sealed record CoverageRequest(Core.Domain.BoundingBox? Subset, int? Width, int? Height, int? OutputEpsg);
