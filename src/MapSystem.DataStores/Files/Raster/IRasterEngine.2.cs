/*
 * Declares a named raster backend that checks, inspects and prepares a file path, reads a
 * bounding-box window at a pixel size, and reports a WGS84 extent.
 */
using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Files.Raster;

public interface IRasterEngine
{
    string Name { get; }
    bool CanOpen(string path);
    RasterChecks Inspect(string path);
    void Prepare(string path);
    RasterTile ReadWindow(string path, BoundingBox bbox, int width, int height, RasterSettings? options = null);
    BoundingBox? Wgs84Extent(string path, RasterSettings? options = null);
}
