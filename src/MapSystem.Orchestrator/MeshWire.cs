/*
 * Defines the lease messages exchanged between peers and the receiver that applies incoming
 * replicated state. MeshReceiver writes straight into the Redis-backed stores and the shared
 * LeaseBook rather than the Mesh wrappers, so applying a peer's update never broadcasts it again.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;

namespace MapSystem.Orchestrator;

/// <summary>
/// In LeaseBook.Vote the term only moves forward: a request with term 5 against a stored 7 leaves
/// 7. A TtlSeconds below 1 is raised to 1.
/// </summary>
public sealed record LeaseRequest(string NodeId, long Term, double TtlSeconds);
public sealed record LeaseReply(bool Granted, string Holder, long Term);
public sealed record LeaderAnnouncement(string NodeId, long Term, double TtlSeconds);

/// <summary>Applies replicated state from a peer to local Redis. Same storage logic, no HTTP.</summary>
public sealed class MeshReceiver : IMeshReceiver
{
    private readonly RedisCatalogCache _catalog;
    private readonly RedisNodeRegistry _registry;
    private readonly RedisPlacementStore _placement;
    private readonly RedisRoutingStore _routing;
    private readonly RedisClusterAuthority _authority;
    private readonly LeaseBook _leases;

    public MeshReceiver(RedisCatalogCache catalog, RedisNodeRegistry registry, RedisPlacementStore placement,
        RedisRoutingStore routing, RedisClusterAuthority authority, LeaseBook leases)
    {
        _catalog = catalog;
        _registry = registry;
        _placement = placement;
        _routing = routing;
        _authority = authority;
        _leases = leases;
    }

    public Task ApplyWorkspaceAsync(MapSystem.Core.Domain.Workspace workspace, CancellationToken ct = default) =>
        _catalog.PutWorkspaceAsync(workspace, ct);
    public Task RemoveWorkspaceAsync(string workspaceId, CancellationToken ct = default) =>
        _catalog.RemoveWorkspaceAsync(workspaceId, ct);
    public Task ApplyChangeAsync(CatalogChange change, CancellationToken ct = default) =>
        _catalog.PublishChangeAsync(change, ct);

    public Task ApplyHeartbeatAsync(MapSystem.Orchestrator.Models.NodeInfo node, TimeSpan ttl, CancellationToken ct = default) =>
        _registry.HeartbeatAsync(node, ttl, ct);

    public Task ApplyMapAsync(string kind, IReadOnlyDictionary<string, string[]> map, CancellationToken ct = default) =>
        _placement.SaveAsync(kind, map, ct);

    public Task ApplyRoutingAsync(IReadOnlyList<MapSystem.Orchestrator.Models.LayerPlacement> placements, CancellationToken ct = default) =>
        _routing.PublishAsync(placements, ct);

    public Task ApplyCredentialAsync(NodeCredential credential, CancellationToken ct = default) =>
        _authority.ReplicateCredentialAsync(credential, ct);
    public Task ApplyJoinTokenHashAsync(string hash, CancellationToken ct = default) =>
        _authority.ReplicateJoinTokenHashAsync(hash, ct);

    /// <summary>
    /// Vote runs synchronously under the LeaseBook lock. It grants when the lease is empty or
    /// expired, or when the requester already holds it, and a grant moves the expiry forward from
    /// now.
    /// </summary>
    public Task<LeaseReply> VoteAsync(LeaseRequest request, CancellationToken ct = default) =>
        Task.FromResult(_leases.Vote(request));

    public Task AcceptLeaderAsync(LeaderAnnouncement announcement, CancellationToken ct = default)
    {
        // Commit replaces the holder without checking, even if another node holds a fresh lease
        // here, so an announcement overrides any earlier vote.
        _leases.Commit(announcement.NodeId, announcement.Term, announcement.TtlSeconds);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lists only this node's Redis ids, unlike MeshCatalogCache.ListWorkspaceIdsAsync, which also
    /// merges in peer ids.
    /// </summary>
    public Task<IReadOnlyList<string>> LocalWorkspaceIdsAsync(CancellationToken ct = default) =>
        _catalog.ListWorkspaceIdsAsync(ct);
}
