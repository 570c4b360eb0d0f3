namespace MapSystem.DataStores.Files.Raster;

/// <summary>
/// Picks the right decoder for a raster file path from an ordered candidate list.
/// </summary>
public static class RasterReaderRegistry
{
    /// <summary>
    /// Order decides ties, because Find returns the first reader whose CanRead accepts the path.
    /// GeoTiffReader is therefore consulted before WorldImageReader. Find never consults GdalOnly.
    /// </summary>
    private static readonly IRasterReader[] Readers =
    [
        new GeoTiffReader(),
        new WorldImageReader(),
    ];

    // Extensions only the GDAL-backed path can decode.
    private static readonly string[] GdalOnly = [".sid", ".img", ".ecw", ".jp2", ".pdf", ".ntf", ".dt0", ".dt1", ".dt2", ".asc", ".dem", ".hgt"];

    /// <summary>Returns the first registered reader claiming support for the path, or null when none match.</summary>
    public static IRasterReader? Find(string path) => Readers.FirstOrDefault(r => r.CanRead(path));

    /// <summary>True when the path's extension calls for a GDAL-backed read (see GdalOnly). Defaults to false for anything not explicitly listed.</summary>
    public static bool NeedsGdal(string path) =>
        GdalOnly.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
