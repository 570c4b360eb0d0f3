using MapSystem.Orchestrator;
using MapSystem.Orchestrator.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Ogc;

/// <summary>
/// Background sync for tile pyramids: for each locally-ASSIGNED layer, compares the local warm-tile count with the same
/// pyramid on peers and PULLS any pyramid that is much warmer (or missing) here. That covers layers this node NEVER
/// served — a newly assigned node, one promoted to owner, or one restored from a backup — which would otherwise publish
/// from a stone-cold cache. Runs on every node; a no-op when automatic transfer is disabled or there are no peers.
/// </summary>
public sealed class TileCacheSyncService : BackgroundService
{
    private readonly TilePyramidTransfer _transfer;
    private readonly IRoutingStore _routing;
    private readonly PeerClient _peers;
    private readonly MapSystem.Core.Configuration.MapSystemCoreOptions _core;
    private readonly ClusterOptions _cluster;
    private readonly ILogger<TileCacheSyncService> _logger;

    public TileCacheSyncService(TilePyramidTransfer transfer, IRoutingStore routing, PeerClient peers,
        IOptions<MapSystem.Core.Configuration.MapSystemCoreOptions> core, IOptions<ClusterOptions> cluster, ILogger<TileCacheSyncService> logger)
    {
        _transfer = transfer; _routing = routing; _peers = peers; _core = core.Value; _cluster = cluster.Value; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_cluster.AutoTransferCache) { _logger.LogInformation("Automatic tile-cache transfer is disabled."); return; }
        // Sync rounds never run more often than every 30 seconds, whatever SyncSeconds says; a
        // value of 0 or below also yields 30.
        var interval = TimeSpan.FromSeconds(Math.Max(30, _cluster.SyncSeconds));
        // The first round waits 20 seconds after startup, so routing and peer discovery get a
        // chance to settle before it starts comparing caches.
        await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed round is logged at debug level only and the loop goes on. One unreachable
            // peer or routing error therefore never stops later rounds.
            try { await SyncOnceAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogDebug(ex, "Tile cache sync round failed."); }
            // Cancellation during either delay throws out of ExecuteAsync. That ends the service
            // without another round.
            await Task.Delay(interval, stoppingToken);
        }
    }

    private async Task SyncOnceAsync(CancellationToken ct)
    {
        var placements = await _routing.GetAsync(ct);
        // Only placements that list this node's id, compared case-insensitively, are synced.
        // Layers this node doesn't serve are never pulled.
        var mine = placements.Where(p => p.NodeIds.Contains(_core.NodeId, StringComparer.OrdinalIgnoreCase)).ToList();
        if (mine.Count == 0) { return; }
        var peers = await _peers.PeersAsync(ct);
        if (peers.Count == 0) { return; }

        foreach (var placement in mine)
        {
            // The local inventory is read once per placement and re-read after each pull, so a
            // later peer is compared against the tiles already copied here.
            var local = _transfer.Inventory(placement.WorkspaceId, placement.LayerId); // warm tile cache here
            foreach (var peer in peers)
            {
                // Each peer is queried per placement, so one round makes placements × peers gossip
                // requests.
                var remote = await _peers.GetAsync<PyramidInventoryItem[]>(peer, "/api/cluster/gossip/pyramids?workspace=" + Uri.EscapeDataString(placement.WorkspaceId) + "&layer=" + Uri.EscapeDataString(placement.LayerId), ct);
                // A null reply means the peer had no answer for this layer; it is skipped and not
                // counted as empty.
                if (remote is null) { continue; }
                foreach (var candidate in remote)
                {
                    // A pyramid is identified by grid set, format and style, all case-insensitive.
                    // A null style and an empty style count as the same pyramid.
                    var here = local.FirstOrDefault(l => string.Equals(l.GridSet, candidate.GridSet, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(l.Format, candidate.Format, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(l.Style ?? "", candidate.Style ?? "", StringComparison.OrdinalIgnoreCase));
                    long localCount = here?.TileCount ?? 0;
                    // missing here, or the peer is meaningfully warmer (20% threshold avoids ping-ponging) -> pull.
                    if (candidate.TileCount <= 0 || candidate.TileCount <= localCount * 1.2d) { continue; }
                    // The ref is built from the peer's own workspace and layer values, not from
                    // the placement's.
                    var pyramidRef = new PyramidRef(candidate.Workspace, candidate.Layer, candidate.GridSet, candidate.Format, candidate.Style);
                    _logger.LogInformation("Layer {Layer} is placed here but the warm cache is on {Peer} ({Remote} vs {Local} tiles) — copying.", placement.LayerId, peer, candidate.TileCount, localCount);
                    await _transfer.PullAsync(peer, pyramidRef, ct);
                    local = _transfer.Inventory(placement.WorkspaceId, placement.LayerId);
                }
            }
        }
    }
}
