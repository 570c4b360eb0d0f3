/*
 * Wraps the Redis-backed cluster authority so join tokens and node credentials are shared across
 * mesh peers. Each changing call runs against local Redis first and then broadcasts the outcome to
 * every peer. When the local store rejects a node, validation asks peers, replicates the first
 * credential it finds, and validates again locally, so a peer's reply never skips the local token
 * check.
 */
using System.Text.Json;
using MapSystem.Core.Catalog;

namespace MapSystem.Orchestrator;

/// <summary>
/// Mesh cluster authority. Writes go to local Redis first and every change (join-token hash,
/// credentials, forgotten nodes) is broadcast to all peers. Validation tries the local copy
/// first and, for a node that joined elsewhere in the mesh, fetches its credential from a peer
/// and keeps it locally.
/// </summary>
public sealed class MeshClusterAuthority : IClusterAuthority
{
    private readonly RedisClusterAuthority _local;
    private readonly PeerClient _peers;
    public MeshClusterAuthority(RedisClusterAuthority local, PeerClient peers)
    { _local = local; _peers = peers; }

    public bool Enabled => true;

    public async Task PublishJoinTokenAsync(string joinToken, CancellationToken ct = default)
    {
        await _local.PublishJoinTokenAsync(joinToken, ct);
        // Peers receive only the output of RedisClusterAuthority.Hash, not the raw join token,
        // which matches MeshReceiver.ApplyJoinTokenHashAsync taking a hash.
        await _peers.BroadcastAsync("/api/cluster/gossip/jointoken",
            new JoinTokenGossip(RedisClusterAuthority.Hash(joinToken)), ct);
    }

    public Task<bool> IsBootstrapPendingAsync(CancellationToken ct = default)
        => _local.IsBootstrapPendingAsync(ct);

    public async Task<JoinResult> JoinAsync(string requestedNodeId, string joinToken,
        string? address, string? issuedBy, CancellationToken ct = default)
    {
        var result = await _local.JoinAsync(requestedNodeId, joinToken, address, issuedBy, ct);
        // A rejected join is returned as is and nothing is broadcast.
        if (!result.Accepted) return result;
        // The credential is read back by result.NodeId, the id in the join result, not by
        // requestedNodeId. If the read returns null, the join still succeeds but nothing is
        // replicated.
        var credential = await _local.ReadCredentialAsync(result.NodeId, ct);
        if (credential is not null)
            await _peers.BroadcastAsync("/api/cluster/gossip/credential",
                new CredentialGossip(JsonSerializer.Serialize(credential)), ct);
        return result;
    }

    public async Task<bool> ValidateAsync(string nodeId, string token, CancellationToken ct = default)
    {
        if (await _local.ValidateAsync(nodeId, token, ct)) return true;
        // Not ours (joined elsewhere in the mesh): ask peers, then keep it locally.
        foreach (var peer in await _peers.PeersAsync(ct))
        {
            var g = await _peers.GetAsync<CredentialGossip>(peer,
                $"/api/cluster/gossip/credential/{Uri.EscapeDataString(nodeId)}", ct);
            if (g is null || string.IsNullOrWhiteSpace(g.Json)) continue;
            // Default serializer options match the defaults used when JoinAsync and RevokeAsync
            // serialized the credential.
            var credential = JsonSerializer.Deserialize<NodeCredential>(g.Json);
            if (credential is null) continue;
            await _local.ReplicateCredentialAsync(credential, ct);
            // The token is still checked against the replicated credential. The first peer that
            // returns a credential decides the result, even when that result is false, and the
            // remaining peers are not asked.
            return await _local.ValidateAsync(nodeId, token, ct);
        }
        return false;
    }

    public Task<IReadOnlyList<NodeCredential>> ListAsync(CancellationToken ct = default) => _local.ListAsync(ct);

    public async Task<bool> RevokeAsync(string nodeId, CancellationToken ct = default)
    {
        // Nothing is broadcast when the local revoke fails. On success, the credential is read
        // back after revocation and sent whole on the same credential channel JoinAsync uses, so
        // peers receive the revoked record.
        if (!await _local.RevokeAsync(nodeId, ct)) return false;
        var credential = await _local.ReadCredentialAsync(nodeId, ct);
        if (credential is not null)
            await _peers.BroadcastAsync("/api/cluster/gossip/credential",
                new CredentialGossip(JsonSerializer.Serialize(credential)), ct);
        return true;
    }

    public async Task<bool> ForgetAsync(string nodeId, CancellationToken ct = default)
    {
        // Unlike revoke, the forget broadcast is sent even when the local forget returns false;
        // the return value reflects only the local store.
        var ok = await _local.ForgetAsync(nodeId, ct);
        await _peers.BroadcastAsync("/api/cluster/gossip/credential-forgotten",
            new NodeIdGossip<string>(nodeId), ct);
        return ok;
    }
}
