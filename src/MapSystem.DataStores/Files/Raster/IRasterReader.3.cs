/*
 * Declares a raster reader that tests, probes and loads a file path.
 */
namespace MapSystem.DataStores.Files.Raster;

public interface IRasterReader
{
    bool CanRead(string path);
    RasterInfo Probe(string path);
    RasterImage Load(string path);
}
