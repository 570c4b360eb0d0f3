using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.Rendering;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MapSystem.Tiles;

/// <summary>
/// Keeps qualifying point layers' whole-layer overview fresh — guide "概览". Two duties:
/// (1) boot — for each qualifying point layer (>= the point-overview threshold), compute the overview now;
/// (2) TTL expiry → background revalidate in place (the old overview keeps serving) via
///     <see cref="PointOverviewManager.RevalidateNow"/>.
/// Runs until the host signals shutdown.
/// </summary>
public sealed class OverviewPrewarmService : BackgroundService
{
    private static readonly TimeSpan RefreshPoll = TimeSpan.FromSeconds(60);

    private readonly ICatalog _catalog;
    private readonly IDataStoreFactory _dataStores;
    private readonly PointOverviewManager _overview;
    private readonly ILogger<OverviewPrewarmService> _logger;

    public OverviewPrewarmService(ICatalog catalog, IDataStoreFactory dataStores, PointOverviewManager overview,
        ILogger<OverviewPrewarmService> logger)
    {
        _catalog = catalog;
        _dataStores = dataStores;
        _overview = overview;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // When overviews are disabled, the service exits at once and neither the boot pass nor the
        // refresh loop runs.
        if (!_overview.Enabled) return;
        // The five-second head start keeps the first heavy aggregation away from host startup. A
        // shutdown during the wait returns cleanly.
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { return; }

        // Boot: ensure every qualifying layer has a current overview.
        await MaintainAsync(initial: true, ct);

        // TTL maintenance: periodically re-check stored overviews and background-refresh expired ones in place.
        while (!ct.IsCancellationRequested)
        {
            // The poll interval sets how quickly an expired overview is noticed. A TTL can be
            // overrun by up to 60 s.
            try { await Task.Delay(RefreshPoll, ct); } catch (OperationCanceledException) { break; }
            await MaintainAsync(initial: false, ct);
        }
    }

    /// <summary>
    /// With initial true, every qualifying layer is recomputed and awaited. With initial false,
    /// only stale layers are revalidated in the background while the old overview keeps serving.
    /// </summary>
    private async Task MaintainAsync(bool initial, CancellationToken ct)
    {
        foreach (var ws in _catalog.Workspaces)
            foreach (var layer in ws.Layers)
            {
                if (ct.IsCancellationRequested) return;
                // A null Vector config does not match Off, so such a layer stays a candidate and
                // uses the default TTL.
                if (layer.Vector?.OverviewMode == OverviewMode.Off) continue;
                int ttl = layer.Vector?.OverviewTtlSeconds ?? _overview.DefaultTtlSeconds;
                // The layer's update time is passed as the version stamp, so an edited layer gets
                // a new stamp alongside its TTL.
                long stamp = layer.UpdatedUtc.UtcTicks;
                // The staleness check runs before ResolveLayer and the store probe, so layers that
                // are still fresh cost nothing on a tick.
                if (!initial && !_overview.IsStale(ws.Id, layer.Id, stamp, ttl)) continue;
                var resolved = _catalog.ResolveLayer(ws.Id, layer.Id);
                if (resolved is null) continue;
                try
                {
                    // Cheap qualification probe — the guide's catalog "特征数量" — so this boot/TTL pass
                    // recomputes only layers that actually qualify instead of aggregating every candidate on every
                    // tick. Count unknown/disabled/empty -> skip.
                    await using (var probe = _dataStores.Open(resolved.DataStore))
                    {
                        // Each continue inside the using block disposes the probe store before the
                        // next layer.
                        if (probe is not IFastPointSource) continue;                      // not DB geometry
                        if (!await PointLayerProbe.IsPointLayerAsync(resolved.Layer, probe, ct)) continue; // not points
                        // This test only asks whether the feature count exceeds the threshold,
                        // which avoids a full count.
                        if (!await PointLayerProbe.ExceedsAsync(resolved.Layer, probe, _overview.AutoMinFeatures, ct))
                            continue;                                                     // below the point threshold
                    }
                    // The streamer opens its own store later. The probe store is already disposed
                    // by the time it runs.
                    PointOverviewManager.LayerStreamer streamer = c => StreamPoints(resolved.DataStore, resolved.Layer, c);
                    if (initial)
                    {
                        _logger.LogInformation("overview prewarm {Ws}/{Layer} ...", ws.Id, resolved.Layer.Id);
                        // The boot pass awaits each prewarm in turn, so layers are built one at a
                        // time.
                        await _overview.PrewarmAsync(ws.Id, resolved.Layer.Id, stamp, ttl, streamer, ct);
                    }
                    else
                    {
                        _logger.LogInformation("overview {Ws}/{Layer} TTL ({Ttl}s) elapsed -> background refresh.", ws.Id, resolved.Layer.Id, ttl);
                        // RevalidateNow is not awaited, so this tick moves on while the refresh
                        // runs in the background.
                        _overview.RevalidateNow(ws.Id, resolved.Layer.Id, stamp, streamer);
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { _logger.LogWarning(ex, "overview maintenance failed for {Ws}/{Layer}.", ws.Id, layer.Id); }
            }
    }

    // Raw streamed points — cancellable.
    private async IAsyncEnumerable<(double X, double Y)> StreamPoints(DataStoreConfig ds, LayerConfig layer,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await using var store = _dataStores.Open(ds);
        if (store is not IFastPointSource fast) yield break;
        // IgnoreMaxFeatures and Limit = int.MaxValue lift the per-request caps for whole-layer
        // aggregation. Decimation and a 600 s command timeout keep the scan bounded.
        var q = new FeatureQuery { OutputSrid = 4326, Limit = int.MaxValue, GeometryOnly = true,
            IgnoreMaxFeatures = true, DecimateGrid = _overview.BuildDecimateDegrees, CommandTimeoutSeconds = 600 };
        await foreach (var xy in fast.StreamPointsAsync(layer, q, ct))
        {
            // Cancellation is also checked per point, so a shutdown interrupts a long stream even
            // if the source only reads the token occasionally.
            ct.ThrowIfCancellationRequested();
            yield return xy;
        }
    }
}
