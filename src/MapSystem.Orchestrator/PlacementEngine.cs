using MapSystem.Orchestrator.Models;

namespace MapSystem.Orchestrator;

/// <summary>
/// Layer -> node assignment. Implements static schemas:
/// manual pins (precedence) over label rules over round-robin sharding. One assignment per
/// layer here; replication factor &gt; 1 replicates the layer across N nodes by capacity score.
/// </summary>
public sealed class PlacementEngine : IPlacementEngine
{
    public const string PinKind = "pins";
    public const string LabelKind = "labels";

    private readonly IPlacementStore _store;

    /// <summary>"workspace:layer" -> ordered node ids. Index 0 is primary.</summary>
    public Dictionary<string, string[]> ManualPins { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>"workspace:layer" -> set of node labels the layer must live on.</summary>
    public Dictionary<string, string[]> LabelRules { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>1 = pure sharding (single primary, default); N = replicate each layer across N nodes.</summary>
    public int ReplicationFactor { get; set; } = 1;

    public PlacementEngine(IPlacementStore store) => _store = store;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        ManualPins = await _store.LoadAsync(PinKind, ct);
        LabelRules = await _store.LoadAsync(LabelKind, ct);
    }

    public async Task SetPinAsync(string layerKey, string[] nodeIds, CancellationToken ct = default)
    {
        await RefreshAsync(ct);
        // An empty or null list removes the pin. The refresh beforehand brings in other nodes'
        // edits before this one overwrites them.
        if (nodeIds is { Length: > 0 }) ManualPins[layerKey] = nodeIds; else ManualPins.Remove(layerKey);
        await _store.SaveAsync(PinKind, ManualPins, ct);
    }

    public async Task SetLabelRuleAsync(string layerKey, string[] labels, CancellationToken ct = default)
    {
        await RefreshAsync(ct);
        if (labels is { Length: > 0 }) LabelRules[layerKey] = labels; else LabelRules.Remove(layerKey);
        await _store.SaveAsync(LabelKind, LabelRules, ct);
    }

    public IReadOnlyList<LayerPlacement> Plan(
        IReadOnlyList<(string WorkspaceId, string LayerId)> layers,
        IReadOnlyList<NodeInfo> liveNodes)
    {
        // Retiring nodes drain gracefully: take no NEW unpinned work and hand off their
        // layers to the rest before stepping out. They fall to the fallback below only if nothing else is up.
        var usable = liveNodes.Where(n => !n.IsRetiring).ToList();
        // Candidates are sorted best score first, so with replication the first node in each pool
        // is the strongest before rotation.
        var candidates = usable.Where(n => n.Role == NodeRole.Serving).OrderByDescending(Score).ToList();
        // If there is no non-retiring Serving node, the pool uses any non-retiring role.
        if (candidates.Count == 0) candidates = usable;
        // As a last resort (everything retiring?) fall back to all live nodes so the cluster still serves.
        if (candidates.Count == 0) candidates = liveNodes.ToList();
        var result = new List<LayerPlacement>();
        var next = 0; // round-robin cursor so replica sets stagger across the cluster

        foreach (var (ws, layer) in layers)
        {
            var key = $"{ws}:{layer}";

            // 1) Manual pin wins — drop any pinned node that's gone.
            if (ManualPins.TryGetValue(key, out var pins) && pins.Length > 0)
            {
                // Pins are matched against all live nodes, including retiring ones, so pinned
                // layers stay on nodes that are draining.
                var live = pins.Where(p => liveNodes.Any(n => string.Equals(n.NodeId, p, StringComparison.OrdinalIgnoreCase)))
                               .ToArray();
                if (live.Length > 0)
                {
                    result.Add(new LayerPlacement(ws, layer, live));
                    continue;
                }
            }

            if (candidates.Count == 0)
            {
                // When no nodes are live, layers are published with an empty node list instead of
                // being left out.
                result.Add(new LayerPlacement(ws, layer, Array.Empty<string>()));
                continue;
            }

            // 2) Label-filtered candidate set, falling back to all candidates if nothing matches.
            var pool = candidates;
            if (LabelRules.TryGetValue(key, out var required) && required.Length > 0)
            {
                var filtered = candidates.Where(n => required.All(r =>
                    n.Capabilities.Labels.Contains(r, StringComparer.OrdinalIgnoreCase))).ToList();
                // If no candidate has every required label, the rule is ignored instead of leaving
                // the layer unplaced.
                if (filtered.Count > 0) pool = filtered;
            }

            // 3) Round-robin + replication: N distinct nodes per layer (pool is already best-first by score).
            var n = Math.Clamp(ReplicationFactor, 1, pool.Count);
            var chosen = new List<string>(n);
            for (var i = 0; i < n; i++) chosen.Add(pool[(next + i) % pool.Count].NodeId);
            // The cursor moves one step per layer, and only for layers placed here. For example,
            // with 3 nodes and a factor of 2: A,B then B,C then C,A.
            next++;
            result.Add(new LayerPlacement(ws, layer, chosen));
        }

        return result;
    }

    private static double Score(NodeInfo n)
    {
        var diskWeight = n.Capabilities.DiskClass switch { "nvme" => 3.0, "ssd" => 2.0, _ => 1.0 };
        // Example: 8 cores on nvme with 16 GB gives 8*3 + 16 = 40. At 50% CPU and 50% memory the
        // score becomes 40 - 1 = 39.
        var raw = (n.Capabilities.CpuCores * diskWeight) + (n.Capabilities.TotalMemoryBytes / 1e9);
        var load = (n.CpuPercent + n.MemoryPercent) / 100.0; // 0..2
        return raw - load;
    }
}
