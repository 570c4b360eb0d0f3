/*
 * Describes a cache directory's existence, writability, disk space, cache usage and provider.
 */
namespace MapSystem.Tiles.Cache;

public sealed record CacheStorageInfo(
    string Directory,
    bool Exists,
    bool Writable,
    long TotalBytes,
    long FreeBytes,
    long UsedByCacheBytes,
    string Provider);
