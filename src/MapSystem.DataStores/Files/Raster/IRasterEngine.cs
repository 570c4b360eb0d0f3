namespace MapSystem.DataStores.Files.Raster;

using MapSystem.Core.Domain;

/// <summary>
/// Raster backend sözleşmesi: istenen pencereyi okuma ve veri extent'i.
/// Döndürülen extent EPSG:4326'dadır.
/// </summary>
public interface IRasterEngine
{
    string Name { get; }
    /// <summary>
    /// Expected to be checked before the other members are used.
    /// </summary>
    bool CanOpen(string path);
    /// <summary>Dosyanın boyut, bant, CRS, georeference ve overview denetimi.</summary>
    RasterChecks Inspect(string path);
    /// <summary>Okumadan önce hazırlık (ör. overview üretimi); gerek yoksa bir şey yapmaz.</summary>
    void Prepare(string path);
    /// <summary>Verilen bbox penceresini width×height boyutunda okur.</summary>
    RasterTile? ReadWindow(string path, BoundingBox bbox, int width, int height, RasterSettings? options = null);
    /// <summary>Veri extent'i (WGS84). Bilinmiyorsa null.</summary>
    BoundingBox? Wgs84Extent(string path, RasterSettings? options = null);
}
