namespace MapSystem.DataStores.Files.Raster;

/// <summary>
/// Kütüphanesiz raster okuyucu sözleşmesi.
/// </summary>
public interface IRasterReader
{
    /// <summary>
    /// Chooses a reader by path only; the file may still fail to parse.
    /// </summary>
    bool CanRead(string path);

    /// <summary>Tam decode yapmadan: boyutlar + georeference.</summary>
    RasterInfo Probe(string path);

    /// <summary>Tam decode.</summary>
    RasterImage Load(string path);
}
