namespace MapSystem.Tiles.Cache;

/// <summary>
/// Two-level cache: L1 is checked first, then L2. L2 hits are
/// back-filled into L1 so hot tiles are served from the faster level.
/// </summary>
public sealed class TieredTileCache : ITileCache
{
    private readonly ITileCache _l1;
    private readonly ITileCache _l2;

    public TieredTileCache(ITileCache l1, ITileCache l2)
    {
        _l1 = l1;
        _l2 = l2;
    }

    public async Task<byte[]?> GetAsync(TileRequest request, CancellationToken ct = default)
    {
        var hit = await _l1.GetAsync(request, ct);
        // An L1 hit returns right away, and L2 is not read.
        if (hit is not null) return hit;
        hit = await _l2.GetAsync(request, ct);
        if (hit is not null)
            await _l1.SetAsync(request, hit, ct);
        return hit;
    }

    public async Task SetAsync(TileRequest request, byte[] content, CancellationToken ct = default)
    {
        // L1 is written first; a throw here would skip the L2 write.
        await _l1.SetAsync(request, content, ct);
        await _l2.SetAsync(request, content, ct);
    }

    public async Task InvalidateLayerAsync(string workspaceId, string layerId, CancellationToken ct = default)
    {
        // Both levels are cleared so a stale L1 entry cannot hide a fresh L2 miss. L2 goes first, so a
        // read between the two finds no stale L2 tile to back-fill into the cleared L1.
        await _l2.InvalidateLayerAsync(workspaceId, layerId, ct);
        await _l1.InvalidateLayerAsync(workspaceId, layerId, ct);
    }
}
