/*
 * Immutable record with value equality that summarizes a raster's size, bands, georeferencing,
 * overview levels and engine.
 */
using OSGeo.GDAL;
using OSGeo.OSR;

namespace MapSystem.DataStores.Files.Raster
{
    /// <summary>
    /// Message defaults to null when omitted.
    /// </summary>
    public sealed record RasterChecks( bool Ok, int Width, int Height, int Bands, bool HasCrs, int? Epsg, bool HasGeoreference, int OverviewLevels, bool OverviewsRecommended, string Engine, string? Message = null);
}
