/*
 * Records each node heartbeat in local Redis and forwards it to every peer, while the live-node
 * list is read only from this node's own store.
 */
using System.Text.Json;
using MapSystem.Orchestrator.Models;

namespace MapSystem.Orchestrator;

/// <summary>Node registry in the mesh: heartbeats write to local Redis and fan out to every peer.</summary>
public sealed class MeshNodeRegistry : INodeRegistry
{
    private readonly RedisNodeRegistry _local;
    private readonly PeerClient _peers;

    public MeshNodeRegistry(RedisNodeRegistry local, PeerClient peers) { _local = local; _peers = peers; }

    public async Task HeartbeatAsync(NodeInfo node, TimeSpan ttl, CancellationToken ct = default)
    {
        await _local.HeartbeatAsync(node, ttl, ct);
        var json = JsonSerializer.Serialize(node);
        // The TTL travels as fractional seconds; TimeSpan.TotalSeconds keeps the sub-second part,
        // so a 1.5 s TTL is sent as 1.5.
        await _peers.BroadcastAsync("/api/cluster/gossip/heartbeat",
            new HeartbeatGossip(json, ttl.TotalSeconds), ct);
    }

    public Task<IReadOnlyList<NodeInfo>> GetLiveNodesAsync(CancellationToken ct = default) =>
        _local.GetLiveNodesAsync(ct);
}
