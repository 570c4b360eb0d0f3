using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Orchestrator.Models;

namespace MapSystem.Orchestrator;

/// <summary>
/// Cluster brain — HA with automatic failover, runs on every control-plane candidate.
/// Only the current leader (holder of the distributed lock) reconciles; if the leader dies its lease
/// expires and another candidate takes over within ~one lease (30 s) + one reconcile (15 s).
/// </summary>
public sealed class ControlPlaneService : BackgroundService
{
    private readonly ICatalog _catalog;
    private readonly INodeRegistry _registry;
    private readonly IPlacementEngine _placement;
    private readonly IRoutingStore _routing;
    private readonly ILeaderElection _leader;
    private readonly OrchestratorOptions _options;
    private readonly ILogger<ControlPlaneService> _logger;
    private readonly ConcurrentDictionary<string, LayerPlacement> _routingTable = new(StringComparer.OrdinalIgnoreCase);
    private bool _wasLeader;
    private bool _publishPending;

    public ControlPlaneService(
        ICatalog catalog, INodeRegistry registry, IPlacementEngine placement, IRoutingStore routing,
        ILeaderElection leader, IOptions<OrchestratorOptions> options, ILogger<ControlPlaneService> logger)
    {
        _catalog = catalog;
        _registry = registry;
        _placement = placement;
        _routing = routing;
        _leader = leader;
        _options = options.Value;
        _logger = logger;
    }

    public IReadOnlyDictionary<string, LayerPlacement> RoutingTable => _routingTable;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.IsControlPlane)
        {
            _logger.LogInformation("Control plane disabled on this node (serving/worker role).");
            return;
        }

        // The interval is never shorter than 5 s, so a zero or negative ReconcileSeconds cannot
        // turn this into a busy loop.
        var interval = TimeSpan.FromSeconds(Math.Max(5, _options.ReconcileSeconds));
        _logger.LogInformation("Control-plane candidate; reconciling every {Seconds}s while leader.", interval.TotalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Only the leader reconciles -> at most one writer of the routing table cluster-wide.
                var isLeader = _leader.IsLeader;
                if (isLeader && !_wasLeader)
                    _publishPending = true;
                _wasLeader = isLeader;
                if (isLeader)
                    await ReconcileAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Reconcile failed.");
            }

            try { await Task.Delay(interval, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReconcileAsync(CancellationToken ct)
    {
        var nodes = await _registry.GetLiveNodesAsync(ct);
        var layers = _catalog.LayersWithProtocol(ServiceProtocols.Wms)
            .Select(r => (Workspace: r.Workspace.Id, Layer: r.Layer.Id))
            .ToList();

        // ReplicationFactor and RefreshAsync are only on the concrete engine. Any other
        // IPlacementEngine plans using whatever state it already has.
        if (_placement is PlacementEngine pe)
        {
            pe.ReplicationFactor = _options.ReplicationFactor;
            await pe.RefreshAsync(ct);   // pick up pin/label API changes made on another node
        }

        var plan = _placement.Plan(layers, nodes);

        var changed = false;
        foreach (var lp in plan)
        {
            var id = $"{lp.WorkspaceId}:{lp.LayerId}";
            // Only reassignments are logged. A layer seen for the first time has no previous
            // entry, so it is counted as changed but not logged.
            if (_routingTable.TryGetValue(id, out var previous) && !previous.NodeIds.SequenceEqual(lp.NodeIds))
                _logger.LogInformation("Layer {Layer} reassigned: [{Old}] -> [{New}].", id, string.Join(",", previous.NodeIds), string.Join(",", lp.NodeIds));
            // SequenceEqual depends on order, so if the same nodes come back with a different
            // primary first, it still counts as a change and is published.
            changed |= !_routingTable.TryGetValue(id, out var prev2) || !prev2.NodeIds.SequenceEqual(lp.NodeIds);
            _routingTable[id] = lp;
        }

        // Drop layers that no longer exist.
        var live = plan.Select(p => $"{p.WorkspaceId}:{p.LayerId}").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToList takes a snapshot of the keys first, so entries can be removed while the set is
        // being scanned.
        foreach (var key in _routingTable.Keys.Where(k => !live.Contains(k)).ToList())
        {
            _routingTable.TryRemove(key, out _);
            _logger.LogInformation("Layer {Layer} removed from the routing table.", key);
            changed = true;
        }

        // Nothing is published when the plan matches the table and no earlier publish is still
        // owed (a failed publish, or leadership just gained). This holds even on the first run
        // if the table is already filled, and otherwise an empty plan that removes nothing
        // publishes nothing.
        if (changed || _publishPending)
        {
            _publishPending = true;
            await _routing.PublishAsync(plan, ct);
            _publishPending = false;
        }

        _logger.LogDebug("Reconciled {Layers} layer(s) across {Nodes} node(s).", layers.Count, nodes.Count);
    }
}
