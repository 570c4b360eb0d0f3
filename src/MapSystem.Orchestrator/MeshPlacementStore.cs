/*
 * Stores named placement maps, with the kind argument selecting which one, in local Redis and
 * broadcasts every save to all peers. Loads read only the local copy.
 */
using MapSystem.Orchestrator.Models;

namespace MapSystem.Orchestrator;

/// <summary>Placement map in the mesh (replica maps, ownership maps); saves broadcast to all peers.</summary>
public sealed class MeshPlacementStore : IPlacementStore
{
    private readonly RedisPlacementStore _local;
    private readonly PeerClient _peers;

    public MeshPlacementStore(RedisPlacementStore local, PeerClient peers) { _local = local; _peers = peers; }

    public Task<Dictionary<string, string[]>> LoadAsync(string kind, CancellationToken ct = default) =>
        _local.LoadAsync(kind, ct);

    public async Task SaveAsync(string kind, IReadOnlyDictionary<string, string[]> map, CancellationToken ct = default)
    {
        await _local.SaveAsync(kind, map, ct);
        // ToDictionary copies the read-only map into a concrete Dictionary for the gossip record;
        // the string arrays inside are shared, not copied.
        await _peers.BroadcastAsync("/api/cluster/gossip/map", new MapGossip(kind, map.ToDictionary(k => k.Key, v => v.Value)), ct);
    }
}
