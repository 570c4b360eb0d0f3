/*
 * Persists overview blobs under a layer key and a data stamp, either as files in an "overviews"
 * folder under the data directory or as two Redis strings per key. Both stores replace '/', '\\'
 * and ':' in the key with '_'. A load returns null unless a blob for that exact stamp exists.
 * After a save, the file store deletes the key's files for other stamps; the Redis store simply
 * overwrites its single blob.
 */
using System.Collections.Concurrent;
using System.Threading;
using MapSystem.Core.Configuration;
using MapSystem.Core.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Rendering;

public sealed class FileOverviewBlobStore : IOverviewBlobStore
{
    private readonly string _dir;
    public FileOverviewBlobStore(IOptions<MapSystem.Core.Configuration.MapSystemCoreOptions> core)
        => _dir = Path.Combine(core.Value.DataDirectory, "overviews");

    private static string Safe(string key) => key.Replace('/', '_').Replace('\\', '_').Replace(':', '_');
    /// <summary>
    /// For key "ws/roads" and stamp 42 this gives "ws_roads-42.ovr".
    /// </summary>
    private string PathFor(string key, long stamp) => Path.Combine(_dir, $"{Safe(key)}-{stamp}.ovr");

    public async Task<OverviewBlob?> LoadAsync(string key, long stamp, CancellationToken ct)
    {
        string path = PathFor(key, stamp);
        // A file for an older stamp of the same key does not count as a hit.
        if (!File.Exists(path)) return null;
        byte[] b = await File.ReadAllBytesAsync(path, ct);
        return new OverviewBlob(b, File.GetLastWriteTimeUtc(path));
    }

    public async Task SaveAsync(string key, long stamp, byte[] data, DateTime builtUtc, CancellationToken ct)
    {
        Directory.CreateDirectory(_dir);
        string path = PathFor(key, stamp);
        // The blob is written in full under a .tmp name before it takes the final name, so a load
        // never reads a half-written file. The delete is needed because File.Move throws if the
        // target exists.
        string tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, data, ct);
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
        // The file time carries the build time, so a reload reports when the blob was built, not when it was saved.
        try { File.SetLastWriteTimeUtc(path, builtUtc); } catch { /* timestamp is optional */ }
        // Drop -<other stamp> files for THIS layer (key is the safe layer name) only.
        foreach (string old in Directory.EnumerateFiles(_dir, Safe(key) + "-*.ovr"))
        {
            string name = Path.GetFileNameWithoutExtension(old);
            // The pattern can also match other keys: for key "a", "a-b-7.ovr" gives suffix "b-7",
            // which is not a number, so that file is kept.
            if (name.Length <= Safe(key).Length + 1 || !long.TryParse(name.AsSpan(Safe(key).Length + 1), out _)) continue;
            // The case-insensitive compare stops the file just saved from being deleted.
            if (!string.Equals(old, path, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(old); } catch { } }
        }
    }
}

public sealed class RedisOverviewBlobStore : IOverviewBlobStore
{
    private readonly StackExchange.Redis.IConnectionMultiplexer _redis;
    private readonly string _prefix;
    public RedisOverviewBlobStore(StackExchange.Redis.IConnectionMultiplexer redis, IOptions<MapSystem.Core.Configuration.MapSystemCoreOptions> core)
    { _redis = redis; _prefix = core.Value.RedisKeyPrefix; }

    private static string Safe(string key) => key.Replace('/', '_').Replace('\\', '_').Replace(':', '_');
    private string BlobKey(string key) => _prefix + "ovr:" + Safe(key);
    private string MetaKey(string key) => _prefix + "ovr:" + Safe(key) + ":meta";

    public async Task<OverviewBlob?> LoadAsync(string key, long stamp, CancellationToken ct)
    {
        var db = _redis.GetDatabase();
        var meta = (string?)await db.StringGetAsync(MetaKey(key));
        if (string.IsNullOrEmpty(meta)) return null;
        var parts = meta.Split('|');                       // "{stamp}|{builtTicks}"
        // The meta string is read first, so a stamp mismatch returns null without fetching the
        // blob.
        if (parts.Length != 2 || !long.TryParse(parts[0], out var s) || s != stamp) return null;
        var blob = (byte[]?)await db.StringGetAsync(BlobKey(key));
        if (blob is null) return null;
        // If the tick count does not parse, the build time falls back to the current time.
        var builtUtc = long.TryParse(parts[1], out var ticks) ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.UtcNow;
        return new OverviewBlob(blob, builtUtc);
    }

    public async Task SaveAsync(string key, long stamp, byte[] data, DateTime builtUtc, CancellationToken ct)
    {
        var db = _redis.GetDatabase();
        // The meta string is written last, so a load for the new stamp finds nothing until the new
        // blob is in place.
        await db.StringSetAsync(BlobKey(key), data);
        await db.StringSetAsync(MetaKey(key), $"{stamp}|{builtUtc.Ticks}");
    }
}
