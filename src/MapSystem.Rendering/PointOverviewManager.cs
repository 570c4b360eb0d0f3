using System.Collections.Concurrent;
using System.Diagnostics;
using MapSystem.Core.Runtime;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Rendering;

/// <summary>
/// Owns pre-computed zoomed-out point overviews, backed by persistent
/// storage (Redis/Postgres via <see cref="IOverviewBlobStore"/>) with an
/// in-memory layer in front of it for hot access.
///
/// Resolution order on <c>GetAsync</c>:
/// 1. in-memory hit at the right stamp → return it, and if its TTL has
///    passed, also queue a BACKGROUND revalidation (serve-stale +
///    revalidate).
/// 2. miss → join any in-flight build (single-flight), then:
/// 3. builder asks the blob store — a previously persisted overview at the
///    same stamp is reused, validated by hash on load.
/// 4. absent → build once from the live geometry stream, persist, cache.
///
/// So a point set is scanned at most once per content stamp. Once
/// persisted, every later build — after a process restart, or by ANY
/// replica sharing the blob store — is a cheap load instead of a full scan.
/// </summary>
public sealed class PointOverviewManager
{
    /// <summary>Pulls every geometry for a layer as WGS84 (lon,lat) pairs.</summary>
    public delegate IAsyncEnumerable<(double Lon, double Lat)> LayerStreamer(CancellationToken ct);

    /// <summary>
    /// Stamp ties the cached overview to one data version; BuiltUtc is what the TTL is measured
    /// from, so a blob load keeps the time it was originally built rather than the load time.
    /// </summary>
    private sealed record Entry(long Stamp, DateTime BuiltUtc, PointOverview Overview);

    private readonly IOverviewBlobStore _blobs;
    private readonly ConcurrentDictionary<string, Entry> _mem = new();
    /// <summary>
    /// Holds at most one build or load task per "ws/layerId" key; entries are removed by a
    /// continuation once the task ends, whether it succeeded or failed.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<PointOverview>> _inflight = new();
    /// <summary>
    /// Set-like map whose values are ignored; TryAdd on the key is the one-revalidation-per-key
    /// guard.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _revalidating = new();
    /// <summary>
    /// Makes the check-then-start in EnsureBuilding atomic, so two callers that both miss cannot
    /// both start Task.Run for the same key.
    /// </summary>
    private readonly object _buildGate = new();
    private readonly RenderOptions _opt;
    private readonly ISystemSettingsService _settings;
    private readonly ILogger<PointOverviewManager> _log;

    public PointOverviewManager(IOptions<RenderOptions> render, ISystemSettingsService settings, IOverviewBlobStore blobs, ILogger<PointOverviewManager> log)
    {
        _opt = render.Value;
        _settings = settings;
        _blobs = blobs;
        _log = log;
    }

    /// <summary>Zoom at which the builder scans the source (DB-derived LODs are this minus 1/2/3).</summary>
    public int MaxZoom => _opt.OverviewMaxZoom;

    /// <summary>Coarsest derived LOD — the store's auto threshold floor.</summary>
    public int MinZoom => _opt.OverviewMinZoom;

    /// <summary>Hot-applied auto-threshold floor (points visible at the coarsest zoom).</summary>
    public int AutoMinFeatures => _settings.Current.OverviewAutoMinFeatures;

    /// <summary>Hot-applied freshness window the WMS surfaces default to.</summary>
    public int DefaultTtlSeconds => _settings.Current.OverviewDefaultTtlSeconds;

    /// <summary>
    /// True when the cached overview is older than its freshness window at
    /// <paramref name="stamp"/>. A TTL of zero or less means never stale.
    /// </summary>
    public bool IsStale(string ws, string layerId, long stamp, int ttlSeconds)
    {
        // Zero or negative TTL turns the freshness check off entirely rather than meaning "always
        // stale".
        if (ttlSeconds <= 0) return false; // never stale
        var key = $"{ws}/{layerId}";
        // A different stamp, or no entry at all, counts as not stale, because a stamp mismatch is
        // handled as a miss elsewhere.
        return _mem.TryGetValue(key, out var e) && e.Stamp == stamp
            && (DateTime.UtcNow - e.BuiltUtc).TotalSeconds > ttlSeconds;
    }

    /// <summary>
    /// Rebuild in the background NOW (fire-and-forget). Called eagerly from
    /// the data-change hook — freshness comes from REBUILDING on write, the
    /// TTL only bounds the case where the hook didn't fire.
    /// </summary>
    public void RevalidateNow(string ws, string layerId, long stamp, LayerStreamer streamer)
        => Revalidate($"{ws}/{layerId}", ws, layerId, stamp, streamer);

    /// <summary>True while an overview for this layer is being built/scanned
    /// right now (health-endpoint signal).</summary>
    public bool IsBuilding(string ws, string layerId) => _inflight.ContainsKey($"{ws}/{layerId}");

    /// <summary>Is the whole overview path enabled by config?</summary>
    public bool Enabled => _opt.UseOverview;

    /// <summary>
    /// The grid spacing (degrees) a client can afford for a request: one
    /// displayed pixel plus a margin, converted from the scan level's
    /// pitch. Decimating the *feature layers* to this removes only points
    /// the map cannot show at this zoom (see RenderOptions.OverviewDecimatePx).
    /// </summary>
    public double BuildDecimateDegrees => 360.0 / (256.0 * Math.Pow(2, _opt.OverviewMaxZoom)) * _opt.OverviewDecimatePx;

    /// <summary>
    /// Returns the overview for the exact layer pipeline, WITHOUT scanning
    /// the source in the request path. Build/load runs detached on the
    /// thread pool; callers get null until it's ready and then the tile
    /// path renders normally.
    /// </summary>
    public Task<PointOverview?> GetAsync(string ws, string layerId, long stamp, int ttlSeconds, LayerStreamer streamer, CancellationToken ct)
    {
        if (!_opt.UseOverview) return Task.FromResult<PointOverview?>(null);
        var key = $"{ws}/{layerId}";
        // An entry from an older stamp is never served; it falls through and a fresh build
        // replaces it.
        if (_mem.TryGetValue(key, out var e) && e.Stamp == stamp)
        {
            // Serve-stale + revalidate: if the TTL has passed, KEEP serving
            // this overview (stale-but-fast) and rebuild it on a background
            // thread, so tiles never fall back to the DB meanwhile.
            if (ttlSeconds > 0 && (DateTime.UtcNow - e.BuiltUtc).TotalSeconds > ttlSeconds)
                Revalidate(key, ws, layerId, stamp, streamer);
            return Task.FromResult<PointOverview?>(e.Overview);
        }
        // Returns without waiting; a build that is already running is reused, not duplicated.
        EnsureBuilding(key, ws, layerId, stamp, streamer);
        return Task.FromResult<PointOverview?>(null); // not ready → caller renders the normal path
    }

    private void EnsureBuilding(string key, string ws, string layerId, long stamp, LayerStreamer streamer)
    {
        // Lock-free fast path for the common case where a build is already running; the check is
        // repeated under the lock.
        if (_inflight.ContainsKey(key)) return;
        lock (_buildGate)
        {
            if (_inflight.ContainsKey(key)) return;
            // The build runs on the thread pool, never on the requesting thread.
            var task = Task.Run(() => BuildOrLoadAsync(ws, layerId, stamp, key, streamer, CancellationToken.None));
            _inflight[key] = task;
            // Cleanup runs on any completion, so a failed build is retried on the next miss
            // instead of staying stuck in the map.
            _ = task.ContinueWith(_ => _inflight.TryRemove(key, out _), TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Background TTL revalidation, storm-bounded: the cached overview keeps
    /// being SERVED while this runs, and at most ONE rebuild per key is in
    /// flight (a repaint burst can't fan out into N parallel scans). On
    /// failure the old overview simply stays — stale is better than gone.
    /// </summary>
    private void Revalidate(string key, string ws, string layerId, long stamp, LayerStreamer streamer)
    {
        // A second caller during a running refresh returns immediately and keeps serving the
        // current entry.
        if (!_revalidating.TryAdd(key, 1)) return; // already refreshing
        _ = Task.Run(async () =>
        {
            try
            {
                // Always re-scan in the background (a fresh TTL is meant to
                // pick up source edits, so don't short-circuit with the blob
                // load the way initial builds do).
                var built = await PointOverview.BuildAsync(streamer(CancellationToken.None), _opt.OverviewMinZoom, _opt.OverviewMaxZoom, _opt.OverviewDecimatePx, CancellationToken.None);
                var at = DateTime.UtcNow;
                // The entry is replaced before persisting, so a slow or failing store does not
                // delay the in-memory refresh.
                _mem[key] = new(stamp, at, built);
                await PersistAsync(key, stamp, built, at);
                _log.LogInformation("overview {Key} revalidated (background)", key);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "overview {Key} background revalidate failed (kept old)", key);
            }
            finally
            {
                // Released in finally so a thrown scan does not block all future revalidations for
                // this key.
                _revalidating.TryRemove(key, out _);
            }
        });
    }

    /// <summary>
    /// First stop for a cold overview: try the blob store (Redis → Postgres).
    /// A hit skips the source scan entirely — true for the first
    /// request after a restart AND for any instance that didn't build it.
    /// </summary>
    private async Task<PointOverview> BuildOrLoadAsync(string ws, string layerId, long stamp, string key, LayerStreamer streamer, CancellationToken ct)
    {
        // The load is keyed by stamp, so a blob from another data version is not returned here.
        var persisted = await _blobs.LoadAsync(key, stamp, ct);
        if (persisted is { } blob)
        {
            try
            {
                using var ms = new MemoryStream(blob.Data);
                // Load may return null without throwing; that case also falls through to a full
                // rebuild.
                if (PointOverview.Load(ms) is { } loaded)
                {
                    _mem[key] = new(stamp, blob.BuiltUtc, loaded);
                    _log.LogInformation("overview {Key} loaded from store ({Bytes} bytes)", key, blob.Data.Length);
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                // Bad/corrupt blob (shouldn't happen — load validates hash —
                // but never let it wedge the build).
                _log.LogWarning(ex, "overview {Key} load failed; rebuilding", key);
            }
        }

        _log.LogInformation("overview {Key} build STARTED (scanning source, this runs once)...", key);
        var sw = Stopwatch.StartNew();
        // On failure nothing is written to _mem, and the exception ends the in-flight task, which
        // is then removed.
        var ov = await PointOverview.BuildAsync(streamer(ct), _opt.OverviewMinZoom, _opt.OverviewMaxZoom, _opt.OverviewDecimatePx, ct);
        sw.Stop();
        var builtUtc = DateTime.UtcNow;
        _mem[key] = new(stamp, builtUtc, ov);
        await PersistAsync(key, stamp, ov, builtUtc);
        _log.LogInformation("overview {Key} built in {Ms}ms (z{Min}-{Max}, {N} pts at finest)",
            key, sw.ElapsedMilliseconds, _opt.OverviewMinZoom, _opt.OverviewMaxZoom, ov.PointCount(_opt.OverviewMaxZoom));
        return ov;
    }

    /// <summary>
    /// Build-on-demand is the rule (never at boot), but that makes the FIRST
    /// viewer's zoom-out wait on a scan. This kicks the same thread-pool
    /// build the first request would; the caller may await the returned task
    /// or ignore it. Everything downstream is already single-flight
    /// (multiple layers warm in parallel; a request landing mid-build joins
    /// it instead of double-scanning).
    /// </summary>
    public Task PrewarmAsync(string ws, string layerId, long stamp, int ttlSeconds, LayerStreamer streamer, CancellationToken ct = default)
    {
        if (!_opt.UseOverview) return Task.CompletedTask;
        var key = $"{ws}/{layerId}";
        if (_mem.TryGetValue(key, out var e) && e.Stamp == stamp) return Task.CompletedTask; // already hot
        EnsureBuilding(key, ws, layerId, stamp, streamer);
        // Looked up after EnsureBuilding so the caller gets the task that was just started or the
        // one already running; if the build finished in between, there is nothing left to await.
        return _inflight.TryGetValue(key, out var building) ? building : Task.CompletedTask;
    }

    /// <summary>
    /// Persist — but never fail the request over it: the overview is already
    /// serving from memory, so a Redis blip just means the next cold process
    /// rebuilds instead of loading.
    /// </summary>
    private async Task PersistAsync(string key, long stamp, PointOverview ov, DateTime builtUtc)
    {
        try
        {
            using var ms = new MemoryStream();
            ov.Save(ms);
            // The store is never handed the request token, so a persist started by a background
            // build is not cut short.
            await _blobs.SaveAsync(key, stamp, ms.ToArray(), builtUtc, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "overview {Key} persist failed (kept in memory)", key);
        }
    }
}
