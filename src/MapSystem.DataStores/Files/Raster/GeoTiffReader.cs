/*
 * Reads TIFF and GeoTIFF rasters without a native library. TiffTags supplies the dimensions and
 * geo tags, ImageSharp decodes the pixels into a flat RGBA buffer, and Georeference picks a
 * pixel-to-world transform. Probe and Load share the same georeferencing and CRS resolution, where
 * sidecar .prj text takes precedence over the EPSG code in RasterCrs.ResolveWkt. Probe only parses
 * tags, while Load also decodes the whole image.
 */
namespace MapSystem.DataStores.Files.Raster;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using MapSystem.DataStores.Files.Raster;

/// <summary>
/// Harici GeoTIFF okuyucu yokken (örn. libtiff yok): ImageSharp ile çöz + ModelTransformation
/// / ModelPixelScale+Tiepoint (+ .tfw) ile georeference et.
/// </summary>
public sealed class GeoTiffReader : IRasterReader
{
    private static readonly string[] Exts = { ".tif", ".tiff", ".gtiff", ".gtif" };

    /// <summary>
    /// Matching is by extension only and ignores case; a path with no extension yields an empty
    /// string and is rejected.
    /// </summary>
    public bool CanRead(string path) =>
        Exts.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public RasterInfo Probe(string path)
    {
        using var fs = File.OpenRead(path);
        var tags = TiffTags.Read(fs);
        var (gt, epsg) = Georeference(path, tags);
        return new RasterInfo(tags.Width, tags.Height, gt, RasterCrs.ResolveWkt(epsg, SidecarPrj(path)), epsg);
    }

    public RasterImage Load(string path)
    {
        TiffTags m;
        // The tag stream is closed before ImageSharp reopens the file by path to decode it.
        using (FileStream fs = File.OpenRead(path))
            m = TiffTags.Read(fs);
        var (gt, epsg) = Georeference(path, m);
        using var img = Image.Load<Rgba32>(path);
        // Four bytes per pixel, with rows in order, so a 100×50 image needs 20000 bytes.
        var rgba = new byte[img.Width * img.Height * 4];
        img.CopyPixelDataTo(rgba);
        return new RasterImage
        {
            Width = img.Width,
            Height = img.Height,
            Rgba = rgba,
            Transform = gt,
            CrsWkt = RasterCrs.ResolveWkt(epsg, SidecarPrj(path)),
            Epsg = epsg
        };
    }

    internal static string? SidecarPrj(string path)
    {
        var prj = Path.ChangeExtension(path, ".prj");
        return File.Exists(prj) ? File.ReadAllText(prj) : null;
    }

    private static (GeoTransform gt, int? epsg) Georeference(string path, TiffTags tags)
    {
        // Takes the x row (indices 0, 1, 3: scale, shear, translation) and the y row (indices 4,
        // 5, 7) of the 4×4 row-major ModelTransformation matrix.
        if (tags.ModelTransformation is { Length: >= 8 } m)
            return (new GeoTransform(m[0], m[1], m[3], m[4], m[5], m[7]), tags.Epsg);

        if (tags.PixelScale is { Length: >= 2 } ps && tags.Tiepoint is { Length: >= 6 } tp)
        {
            double sx = ps[0], sy = ps[1];
            double rpH = tp[0], rpV = tp[1], ox = tp[3], oy = tp[4];
            // Moves the tiepoint back to pixel (0,0) and flips y. With scale 10 and tiepoint
            // raster (0.5,0.5) → model (1000,2000), the origin becomes (995, 2005).
            return (new GeoTransform(sx, 0, ox - rpH * sx, 0, -sy, oy + rpV * sy), tags.Epsg);
        }

        // World file / bilinmiyor — düz piksel uzayında kalır
        if (WorldFile.TryRead(path, out var world))
            return (world, tags.Epsg);

        var none = GeoTransform.NorthUp(0, tags.Height, 1, 1);
        return (none, tags.Epsg);
    }
}
