using Microsoft.Extensions.Caching.Memory;

namespace MapSystem.Tiles.Cache;

/// <summary>
/// In-process tile cache (L1) holding at most <c>capacity</c> tiles; past that the cache compacts
/// and drops the least recently used entries.
/// </summary>
public sealed class MemoryTileCache : ITileCache
{
    private readonly MemoryCache _cache;

    /// <summary>Creates the cache for at most <paramref name="capacity"/> tiles.</summary>
    public MemoryTileCache(int capacity) => _cache = new MemoryCache(new MemoryCacheOptions { SizeLimit = capacity });

    /// <inheritdoc />
    public Task<byte[]?> GetAsync(TileRequest request, CancellationToken ct = default)
        => Task.FromResult(_cache.Get<byte[]>(request.ToString()));

    /// <inheritdoc />
    public Task SetAsync(TileRequest request, byte[] content, CancellationToken ct = default)
    {
        _cache.Set(request.ToString(), content, new MemoryCacheEntryOptions { Size = 1 });
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task InvalidateLayerAsync(string workspaceId, string layerId, CancellationToken ct = default)
    {
        // Keys are TileRequest.ToString(): "ws/layer/z/x/y" with an optional "|f=" suffix.
        var prefix = $"{workspaceId}/{layerId}/";
        foreach (var key in _cache.Keys)
            if (key is string k && k.StartsWith(prefix, StringComparison.Ordinal)) _cache.Remove(k);
        return Task.CompletedTask;
    }
}
