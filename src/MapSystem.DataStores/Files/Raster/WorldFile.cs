namespace MapSystem.DataStores.Files.Raster;

using System.Globalization;

/// <summary>
/// World file (.tfw, .pgw, .jgw, .wld …) okuyucu: altı satır A, D, B, E, C, F; C/F sol üst
/// pikselin merkezidir.
/// </summary>
public static class WorldFile
{
    /// <summary>
    /// Looks for the image's world file (first and last letter of the extension + "w", the whole
    /// extension + "w", then ".wld") and reads it into a transform whose origin is the corner of
    /// the top-left pixel. False when none is found or it does not hold six numbers.
    /// </summary>
    public static bool TryRead(string imagePath, out GeoTransform transform)
    {
        transform = default;
        var ext = Path.GetExtension(imagePath);
        if (ext.Length < 2)
            return false;
        var candidates = new[] { $".{ext[1]}{ext[^1]}w", ext + "w", ".wld" };
        var path = candidates.Select(c => Path.ChangeExtension(imagePath, c)).FirstOrDefault(File.Exists);
        if (path is null)
            return false;
        var v = File.ReadLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).Take(6)
            .Select(l => double.TryParse(l.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN)
            .ToArray();
        if (v.Length < 6 || v.Any(double.IsNaN))
            return false;
        double a = v[0], d = v[1], b = v[2], e = v[3], c = v[4], f = v[5];
        // Shifts the pixel-centre reference half a pixel back to the corner.
        transform = new GeoTransform(a, b, c - a / 2 - b / 2, d, e, f - d / 2 - e / 2);
        return true;
    }
}
