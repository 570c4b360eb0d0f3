/*
 * Declares a tile byte cache keyed by request, cleared for one layer within a workspace at a time.
 */
namespace MapSystem.Tiles.Cache;

/// <summary>Cache of tile bytes, invalidated per layer.</summary>
public interface ITileCache
{
    Task<byte[]?> GetAsync(TileRequest request, CancellationToken ct = default);
    Task SetAsync(TileRequest request, byte[] content, CancellationToken ct = default);
    Task InvalidateLayerAsync(string workspaceId, string layerId, CancellationToken ct = default);
}
