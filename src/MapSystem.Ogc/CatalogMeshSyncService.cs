using MapSystem.Core.Catalog;
using MapSystem.Core.Configuration;
using MapSystem.Orchestrator;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Ogc;

/// <summary>
/// Keeps a node's catalog in step with its peers: every round the node adopts any workspace a peer
/// offers that it does not have itself. An entry whose secrets cannot be read is never written.
/// </summary>
public sealed class CatalogMeshSyncService : BackgroundService
{
    private readonly ICatalog _catalog;
    private readonly ICatalogWriter _writer;
    private readonly ICatalogCache _cache;
    private readonly ClusterOptions _cluster;
    private readonly MapSystemCoreOptions _core;
    private readonly ILogger<CatalogMeshSyncService> _logger;

    public CatalogMeshSyncService(ICatalog catalog, ICatalogWriter writer, ICatalogCache cache,
        IOptions<ClusterOptions> cluster, IOptions<MapSystemCoreOptions> core, ILogger<CatalogMeshSyncService> logger)
    {
        _catalog = catalog;
        _writer = writer;
        _cache = cache;
        _cluster = cluster.Value;
        _core = core.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Floored at 20 seconds: a SyncSeconds of 5, 0 or a negative value all give a 20-second
        // interval.
        var interval = TimeSpan.FromSeconds(Math.Max(20, _cluster.SyncSeconds));
        // Let this node's own store initialise and its peers come up before asking them.
        await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // A failed round is logged and retried after the interval instead of ending the
            // service. Cancellation caught here still stops the loop, because the delay below
            // throws on the same token.
            try { await SyncOnceAsync(stoppingToken); }
            catch (Exception ex) { _logger.LogDebug(ex, "Catalog sync round failed; will retry."); }

            await Task.Delay(interval, stoppingToken);
        }
    }

    private async Task SyncOnceAsync(CancellationToken ct)
    {
        // Ids compare case-insensitively, so a peer's "Roads" counts as the local "roads" and is
        // skipped.
        var known = _catalog.Workspaces.Select(w => w.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var adopted = 0;
        foreach (var id in await _cache.ListWorkspaceIdsAsync(ct))
        {
            // Only missing workspaces are written. A local workspace is never replaced by a peer's
            // copy.
            if (known.Contains(id)) continue;
            var workspace = await _cache.GetWorkspaceAsync(id, ct);
            if (workspace is null) continue;
            // A definition whose secrets did not come through is no use to this node.
            if (workspace.DataStores.Any(s => string.IsNullOrWhiteSpace(s.ConnectionString)))
            {
                _logger.LogWarning("Workspace {Ws} offered by a peer has unreadable secrets; not adopting it.", id);
                continue;
            }
            await _writer.UpsertWorkspaceAsync(workspace, ct);
            adopted++;
        }
        if (adopted > 0)
            _logger.LogInformation("Node {NodeId} adopted {Count} workspace(s) from its peers.", _core.NodeId, adopted);
    }
}
