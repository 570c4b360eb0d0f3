using MapSystem.Tiles.Cache;

namespace MapSystem.Rendering;

/// <summary>Persistent raster tile pyramid: tiles stored per stamp, served by exact stamp and
/// invalidated per layer — PNG and WEBP side by side.</summary>
public interface IRasterTileStore
{
    /// <summary>Root directory of the tile pyramid.</summary>
    string Directory { get; }

    /// <summary>Cached tile bytes for an EXACT stamp, else null (miss/stale).</summary>
    byte[]? Get(string workspaceId, string layerId, string gridSet,
        int z, int x, int y, string format, string? styleId, long stamp);

    /// <summary>Writes a tile for the stamp.</summary>
    void Set(string workspaceId, string layerId, string gridSet,
        int z, int x, int y, string format, string? styleId, long stamp, byte[] data);

    /// <summary>Drops a layer's pyramid tiles, optionally limited to one grid set and/or format.</summary>
    void InvalidateLayer(string workspaceId, string layerId, string? gridSet = null,
        string? format = null);

    /// <summary>One summary entry per (workspace, layer, gridset, format, style) pyramid — catalog
    /// “what is pre-cached”. workspaceId/layerId null = all.</summary>
    IReadOnlyList<CachePyramidInfo> Describe(string? workspaceId = null, string? layerId = null);
}
