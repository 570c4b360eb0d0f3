using System.IO.Compression;

namespace MapSystem.Tiles;

/// <summary>
/// Gzip helpers for the tile cache. NetTopologySuite.IO.VectorTiles' writer emits raw MVT protobuf (no gzip); the
/// cache stores tiles gzipped (small tiles, cheap in Redis, and the browser decompresses natively).
/// </summary>
public static class TileGzip
{
    /// <summary>True if <paramref name="data"/> starts with the gzip magic bytes (1F 8B).</summary>
    public static bool IsGzip(byte[] data) => data.Length > 2 && data[0] == 0x1F && data[1] == 0x8B;

    /// <summary>Gzip-compress (Fastest level — quick at tile sizes, ~3-4x smaller, far fewer Redis bytes).</summary>
    public static byte[] Compress(byte[] raw)
    {
        // Empty input is returned as is, not wrapped in a gzip header. IsGzip is therefore false
        // for it.
        if (raw.Length == 0) return raw;
        // The starting capacity assumes output of roughly half the input plus header room. For a
        // 1000-byte tile that is 532 bytes.
        using var ms = new MemoryStream(raw.Length / 2 + 32);
        // The GZipStream must be disposed before ToArray, because disposal writes the final block
        // and trailer. leaveOpen keeps ms readable afterwards.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            gz.Write(raw, 0, raw.Length);
        return ms.ToArray();
    }

    /// <summary>Gzip-decompress.</summary>
    public static byte[] Decompress(byte[] gzipped)
    {
        using var ms = new MemoryStream(gzipped);
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        // The output buffer is presized at four times the compressed size, matching the expected
        // ratio. A 500-byte blob starts at 2000 bytes.
        using var output = new MemoryStream(gzipped.Length * 4);
        gz.CopyTo(output);
        return output.ToArray();
    }
}
