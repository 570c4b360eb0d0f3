using MapSystem.Rendering;
using MapSystem.Tiles.Cache;

namespace MapSystem.Ogc;

/// <summary>What the tile-cache screens and API show: the cache directory's disk state and its pyramids.</summary>
public sealed class TileCacheAdmin
{
    private readonly IRasterTileStore _raster;

    /// <summary>Reports on the raster tile store the program registered.</summary>
    public TileCacheAdmin(IRasterTileStore raster) => _raster = raster;

    /// <summary>The cache directory: whether it exists and is writable, the disk's total and free bytes, the bytes the cache uses.</summary>
    public CacheStorageInfo Storage()
    {
        var dir = _raster.Directory;
        var exists = Directory.Exists(dir);
        long total = 0, free = 0, used = 0;
        var writable = false;
        if (exists)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!);
            total = drive.TotalSize;
            free = drive.AvailableFreeSpace;
            used = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            try
            {
                var probe = Path.Combine(dir, ".write-probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllBytes(probe, []);
                File.Delete(probe);
                writable = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return new CacheStorageInfo(dir, exists, writable, total, free, used, "SQLite (MBTiles)");
    }

    /// <summary>The cached pyramids, optionally of one workspace or layer.</summary>
    public IReadOnlyList<CachePyramidInfo> Pyramids(string? workspace = null, string? layer = null) =>
        _raster.Describe(workspace, layer);
}
