using System.IO.Compression;

namespace MapSystem.Tiles.Archives;

/// <summary>Tile archive (.mbtiles or .pmtiles) that returns tiles by z/x/y.</summary>
public interface ITileArchive : IDisposable
{
    /// <summary>Tile bytes, or an empty array if the tile is absent.</summary>
    Task<byte[]> GetTileAsync(int z, int x, int y, CancellationToken ct = default);
}

public static class TileArchives
{
    /// <summary>
    /// The archive type is chosen from the file extension alone, ignoring case; any other extension
    /// throws.
    /// </summary>
    public static ITileArchive Open(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".mbtiles"  => new MbTilesArchive(path),
        ".pmtiles"  => new PmTilesArchive(path),
        var e       => throw new NotSupportedException($"Unsupported tile archive '{e}'. Use .mbtiles or .pmtiles."),
    };

    /// <summary>
    /// Gzip streams start with the magic bytes 1F 8B; fewer than two bytes never count as gzip.
    /// </summary>
    public static bool IsGzip(byte[] data) => data.Length >= 2 && data[0] == 0x1F && data[1] == 0x8B;
    public static byte[] MaybeGunzip(byte[] data)
    {
        // Input that is not gzip is returned as the same array, not a copy.
        if (!IsGzip(data)) return data;
        using var ms = new MemoryStream(data);
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var o = new MemoryStream(); gz.CopyTo(o); return o.ToArray();
    }
}
