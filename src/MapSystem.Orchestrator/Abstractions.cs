/*
 * Declares the contracts that the orchestrator's cluster features are built against: a receiver
 * for state pushed between mesh peers, a registry of live nodes with heartbeat TTLs, a placement
 * planner, stores for routing tables and named placement maps, and a leadership flag. The service
 * registration picks the implementation behind each interface at startup.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Orchestrator.Models;
namespace MapSystem.Orchestrator;
/// <summary>
/// Registration never parses this enum. It compares the configured Mode text to "Mesh", ignoring
/// case, so any other or missing value does not select mesh mode.
/// </summary>
public enum ClusterMode { Shared, Mesh }
public interface IMeshReceiver
{
    Task ApplyWorkspaceAsync(Workspace workspace, CancellationToken ct = default);
    Task RemoveWorkspaceAsync(string workspaceId, CancellationToken ct = default);
    Task ApplyChangeAsync(CatalogChange change, CancellationToken ct = default);
    Task ApplyHeartbeatAsync(NodeInfo node, TimeSpan ttl, CancellationToken ct = default);
    Task ApplyMapAsync(string kind, IReadOnlyDictionary<string, string[]> map, CancellationToken ct = default);
    Task ApplyRoutingAsync(IReadOnlyList<LayerPlacement> placements, CancellationToken ct = default);
    Task ApplyCredentialAsync(NodeCredential credential, CancellationToken ct = default);
    Task ApplyJoinTokenHashAsync(string hash, CancellationToken ct = default);
    /// <summary>
    /// This is the only member besides LocalWorkspaceIdsAsync that returns a value to the sender: a
    /// LeaseReply for the given LeaseRequest.
    /// </summary>
    Task<LeaseReply> VoteAsync(LeaseRequest request, CancellationToken ct = default);
    Task AcceptLeaderAsync(LeaderAnnouncement announcement, CancellationToken ct = default);
    Task<IReadOnlyList<string>> LocalWorkspaceIdsAsync(CancellationToken ct = default);
}
public interface INodeRegistry
{
    Task HeartbeatAsync(NodeInfo node, TimeSpan ttl, CancellationToken ct = default);
    Task<IReadOnlyList<NodeInfo>> GetLiveNodesAsync(CancellationToken ct = default);
}
public interface IPlacementEngine
{
    IReadOnlyList<LayerPlacement> Plan(IReadOnlyList<(string WorkspaceId, string LayerId)> layers,
        IReadOnlyList<NodeInfo> liveNodes);
}
public interface IRoutingStore
{
    Task PublishAsync(IReadOnlyList<LayerPlacement> placements, CancellationToken ct = default);
    Task<IReadOnlyList<LayerPlacement>> GetAsync(CancellationToken ct = default);
}
public interface IPlacementStore
{
    /// <summary>
    /// Maps are keyed by a kind string. LoadAsync returns a mutable dictionary, so a caller can
    /// edit it and pass it back to SaveAsync.
    /// </summary>
    Task<Dictionary<string, string[]>> LoadAsync(string kind, CancellationToken ct = default);
    Task SaveAsync(string kind, IReadOnlyDictionary<string, string[]> map, CancellationToken ct = default);
}
public interface ILeaderElection
{
    /// <summary>
    /// Only a synchronous flag is exposed, so callers must read it each time rather than be
    /// notified of a change in leadership.
    /// </summary>
    bool IsLeader { get; }
}
