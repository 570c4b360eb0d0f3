/*
 * Publishes the layer routing table to local Redis, then sends the same placement list to all
 * peers as a JSON string. Reads come only from the local store.
 */
using System.Text.Json;
using MapSystem.Orchestrator.Models;

namespace MapSystem.Orchestrator;

/// <summary>Routing table in the mesh: every orchestrator needs it to proxy search, so it gossips.</summary>
public sealed class MeshRoutingStore : IRoutingStore
{
    private readonly RedisRoutingStore _local;
    private readonly PeerClient _peers;

    public MeshRoutingStore(RedisRoutingStore local, PeerClient peers) { _local = local; _peers = peers; }

    public async Task PublishAsync(IReadOnlyList<LayerPlacement> placements, CancellationToken ct = default)
    {
        await _local.PublishAsync(placements, ct);
        // The broadcast runs only after the local publish completes, so if that publish throws,
        // peers never see the table.
        await _peers.BroadcastAsync("/api/cluster/gossip/routing",
            new RoutingGossip(JsonSerializer.Serialize(placements)), ct);
    }

    public Task<IReadOnlyList<LayerPlacement>> GetAsync(CancellationToken ct = default) => _local.GetAsync(ct);
}
