// src/MapSystem.Tiles/TileResult.cs
namespace MapSystem.Tiles;

/// <summary>
/// Represents the result of a tile generation operation.
/// </summary>
/// <param name="Content">The generated tile content bytes.</param>
/// <param name="ContentType">The MIME type of the content (e.g., application/vnd.mapbox-vector-tile).</param>
/// <param name="FromCache">Indicates whether the tile was served from cache.</param>
/// <param name="DurationMs">The time taken to generate the tile in milliseconds.</param>
/// <param name="ContentEncoding">The content encoding (null if uncompressed).</param>
public sealed record TileResult(
    byte[] Content,
    string ContentType,
    bool FromCache,
    double DurationMs = 0,
    string? ContentEncoding = null
)
{
    /// <summary>
    /// MVT (Mapbox Vector Tile) content type constant.
    /// </summary>
    public const string MvtContentType = "application/vnd.mapbox-vector-tile";

    /// <summary>
    /// Gets whether the tile content is empty (no features).
    /// </summary>
    public bool IsEmpty => Content.Length == 0;

    /// <summary>
    /// Creates an empty tile result for cases where no features were found.
    /// </summary>
    public static TileResult Empty(bool fromCache = false) => new(
        Array.Empty<byte>(),
        MvtContentType,
        fromCache
    );
}
