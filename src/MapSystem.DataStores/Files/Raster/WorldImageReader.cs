namespace MapSystem.DataStores.Files.Raster;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

/// <summary>
/// World file'lı düz görüntüler (PNG/JPEG/BMP/GIF/WebP): ImageSharp ile çöz, world file ile
/// georeference et; CRS yalnızca sidecar .prj'den.
/// </summary>
public sealed class WorldImageReader : IRasterReader
{
    private static readonly string[] Exts = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp" };

    /// <inheritdoc />
    public bool CanRead(string path) =>
        Exts.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public RasterInfo Probe(string path)
    {
        var info = Image.Identify(path) ?? throw new InvalidDataException($"Unknown image format: {path}");
        return new RasterInfo(info.Width, info.Height, Georeference(path, info.Height), RasterCrs.ResolveWkt(null, GeoTiffReader.SidecarPrj(path)), null);
    }

    /// <inheritdoc />
    public RasterImage Load(string path)
    {
        using var img = Image.Load<Rgba32>(path);
        var rgba = new byte[img.Width * img.Height * 4];
        img.CopyPixelDataTo(rgba);
        return new RasterImage
        {
            Width = img.Width,
            Height = img.Height,
            Rgba = rgba,
            Transform = Georeference(path, img.Height),
            CrsWkt = RasterCrs.ResolveWkt(null, GeoTiffReader.SidecarPrj(path)),
        };
    }

    // Without a world file the image stays in pixel space, as GeoTiffReader does.
    private static GeoTransform Georeference(string path, int height) =>
        WorldFile.TryRead(path, out var world) ? world : GeoTransform.NorthUp(0, height, 1, 1);
}
