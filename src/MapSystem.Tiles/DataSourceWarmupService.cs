/*
 * Runs once at host startup: after a one-second delay it visits every layer of every catalog
 * workspace, resolves it, opens its data store and calls WarmAsync. Layers that don't resolve are
 * skipped. A failing layer is counted and logged, and the remaining layers still warm.
 */
using MapSystem.Core.Catalog;
using MapSystem.DataStores.Abstractions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MapSystem.Tiles;

/// <summary>
/// Pre-connects every DB data source once at startup ("预热资源"): each store's
/// <see cref="IDataStore.WarmAsync"/> is called for its layer. One layer's failure is logged, never fatal.
/// </summary>
public sealed class DataSourceWarmupService : BackgroundService
{
    private readonly ICatalog _catalog;
    private readonly IDataStoreFactory _dataStores;
    private readonly ILogger<DataSourceWarmupService> _logger;

    public DataSourceWarmupService(ICatalog catalog, IDataStoreFactory dataStores, ILogger<DataSourceWarmupService> logger)
    {
        _catalog = catalog;
        _dataStores = dataStores;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken); // let the host finish binding
        // These counts only feed the closing summary. A layer that resolves to null adds to
        // neither count.
        int warmed = 0, failed = 0;
        foreach (var ws in _catalog.Workspaces)
        {
            foreach (var layer in ws.Layers)
            {
                // Shutdown is checked between layers, and returning here skips the summary log.
                if (stoppingToken.IsCancellationRequested) return;
                var r = _catalog.ResolveLayer(ws.Id, layer.Id);
                if (r is null) continue;
                try
                {
                    // Because of await using, each store is disposed after its warm-up, so at most
                    // one is open at a time.
                    await using var store = _dataStores.Open(r.DataStore);
                    await store.WarmAsync(r.Layer, stoppingToken);
                    warmed++;
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    failed++;
                    _logger.LogWarning(ex, "Warm-up failed for layer {Workspace}:{Layer}.", ws.Id, layer.Id);
                }
            }
        }
        _logger.LogInformation("Data-source warm-up complete: {Warmed} warmed, {Failed} failed.", warmed, failed);
    }
}
