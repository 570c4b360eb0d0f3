/*
 * Keeps the orchestrator's workspace catalog in local Redis and copies it across the mesh. Each
 * write goes to the local store first and is then broadcast to peers over the gossip endpoints, so
 * if the local write throws, nothing is sent. Reads use the local store first. On a miss, peers
 * are asked one at a time and the first hit is copied locally. Change subscriptions listen only to
 * the local store, so peers are never contacted for them.
 */
using System.Text.Json;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;

namespace MapSystem.Orchestrator;

/// <summary>
/// Orchestrator catalog in an all-in-one mesh: every workspace write goes to local Redis AND
/// fan-outs to all peers (each peer runs its own Redis). Reads prefer the local copy, falling
/// back to peers and keeping what they find locally.
/// </summary>
public sealed class MeshCatalogCache : ICatalogCache
{
    private readonly RedisCatalogCache _local;
    private readonly PeerClient _peers;

    public MeshCatalogCache(RedisCatalogCache local, PeerClient peers) { _local = local; _peers = peers; }

    public async Task PutWorkspaceAsync(Workspace workspace, CancellationToken ct = default)
    {
        await _local.PutWorkspaceAsync(workspace, ct);
        // Serialized with CatalogJson.Options, the same options GetWorkspaceAsync uses to
        // deserialize a peer's copy; the id is sent next to the JSON.
        var json = JsonSerializer.Serialize(workspace, CatalogJson.Options);
        await _peers.BroadcastAsync("/api/cluster/gossip/workspace", new WorkspaceGossip(json, workspace.Id), ct);
    }

    public async Task RemoveWorkspaceAsync(string workspaceId, CancellationToken ct = default)
    {
        await _local.RemoveWorkspaceAsync(workspaceId, ct);
        await _peers.BroadcastAsync("/api/cluster/gossip/workspace-removed", new TextGossip<string>(workspaceId), ct);
    }

    public async Task PublishChangeAsync(CatalogChange change, CancellationToken ct = default)
    {
        await _local.PublishChangeAsync(change, ct);
        await _peers.BroadcastAsync("/api/cluster/gossip/change",
            new ChangeGossip(JsonSerializer.Serialize(change, CatalogJson.Options)), ct);
    }

    /// <summary>
    /// Only the local store's change feed is watched; no peer is contacted here.
    /// </summary>
    public Task SubscribeAsync(Func<CatalogChange, Task> handler, CancellationToken ct = default) =>
        _local.SubscribeAsync(handler, ct);

    public async Task<Workspace?> GetWorkspaceAsync(string workspaceId, CancellationToken ct = default)
    {
        var local = await _local.GetWorkspaceAsync(workspaceId, ct);
        if (local is not null) return local;
        foreach (var peer in await _peers.PeersAsync(ct))
        {
            var g = await _peers.GetAsync<WorkspaceGossip>(peer, $"/api/cluster/gossip/workspace/{Uri.EscapeDataString(workspaceId)}", ct);
            if (g is null || string.IsNullOrWhiteSpace(g.Json)) continue;
            var ws = JsonSerializer.Deserialize<Workspace>(g.Json, CatalogJson.Options);
            // The peer's copy is written to local Redis directly, not through PutWorkspaceAsync,
            // so a read miss never starts a new broadcast. The first peer that returns a usable
            // workspace wins and later peers are not asked; empty JSON or a null deserialization
            // moves on to the next peer.
            if (ws is not null) { await _local.PutWorkspaceAsync(ws, ct); return ws; }
        }
        return null;
    }

    public async Task<IReadOnlyList<string>> ListWorkspaceIdsAsync(CancellationToken ct = default)
    {
        var ids = new List<string>(await _local.ListWorkspaceIdsAsync(ct));
        foreach (var peer in await _peers.PeersAsync(ct))
        {
            var remote = await _peers.GetAsync<string[]>(peer, "/api/cluster/gossip/workspaces", ct);
            if (remote is null) continue;
            // Builds the union of local and remote ids, compared case-insensitively: "Ws1" from a
            // peer is dropped if "ws1" is already listed, including ids added from earlier peers.
            // Duplicates inside the local list are kept, and a peer that returns null is skipped.
            foreach (var id in remote) if (!ids.Contains(id, StringComparer.OrdinalIgnoreCase)) ids.Add(id);
        }
        return ids;
    }
}
