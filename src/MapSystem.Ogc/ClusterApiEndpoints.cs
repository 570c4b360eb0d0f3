/*
 * Registers the operator HTTP endpoints under /api/cluster, each a thin handler that takes
 * services from dependency injection, awaits one or more of them, and shapes the answer as JSON.
 * Node listing and diagnostics read the live-node registry and combine it with this node's own
 * options and leader status. Pin and label-rule handlers go through PlacementEngine, refreshing it
 * before a read and writing through its setters. Join and credential handlers delegate to
 * IClusterAuthority and turn its boolean or result outcomes into 200, 204, 400, 401 or 404
 * responses.
 */
using System.Linq;
using MapSystem.Core.Configuration;
using MapSystem.Orchestrator;
using MapSystem.Orchestrator.Models;
using MapSystem.Tiles;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace MapSystem.Ogc;

/// <summary>
/// The cluster operations API (<c>/api/cluster/*</c>): what the nodes are, and which of them
/// serves which layer. These are operator endpoints.
/// </summary>
public static class ClusterApiEndpoints
{
    /// <summary>
    /// Extension method that maps every route onto the given builder and hands the same builder
    /// back, so the call can be chained with other mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapMapSystemClusterApi(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to this group, and antiforgery validation is turned off
        // for all of them, including the POST and DELETE routes.
        var group = app.MapGroup("/api/cluster").DisableAntiforgery();

        // who the nodes are and how loaded
        group.MapGet("/nodes", async (
            INodeRegistry registry, ILeaderElection leader, IOptions<MapSystemCoreOptions> core,
            IOptions<OrchestratorOptions> orch, CancellationToken ct) =>
        {
            var nodes = await registry.GetLiveNodesAsync(ct);
            var now = DateTimeOffset.UtcNow;
            // Prefers a live node that reports itself as leader; only if none does and the local
            // election says this node leads is our own NodeId used, otherwise leaderId is null.
            // With no flagged node and leader.IsLeader false the JSON carries leaderId null.
            var leaderId = nodes.FirstOrDefault(n => n.IsLeader)?.NodeId
                           ?? (leader.IsLeader ? core.Value.NodeId : null);

            // The cluster counts as clustered whenever a Redis setting is present and not blank;
            // no connection is tried here.
            return Results.Json(new
            {
                leaderIsUs = leader.IsLeader,
                leaderId,
                thisNodeId = core.Value.NodeId,
                clustered = !string.IsNullOrWhiteSpace(core.Value.Redis),
                replicationFactor = orch.Value.ReplicationFactor,
                nodes = nodes.Select(n => new
                {
                    n.NodeId, Role = n.Role.ToString(), n.IsLeader, n.Version, n.BaseAddress,
                    n.CpuPercent, n.MemoryPercent,
                    n.Capabilities.CpuCores, n.Capabilities.TotalMemoryBytes, n.Capabilities.DiskClass,
                    n.Capabilities.Labels,
                    lastHeartbeatUtc = n.LastHeartbeatUtc,
                    heartbeatAgeSeconds = Math.Max(0, (now - n.LastHeartbeatUtc).TotalSeconds),
                    // Uptime of the process on that node; null when the node reports no start time.
                    uptimeSeconds = n.StartedUtc == default ? (double?)null : (now - n.StartedUtc).TotalSeconds,
                    isThisNode = string.Equals(n.NodeId, core.Value.NodeId,
                        StringComparison.OrdinalIgnoreCase),
                })
            });
        });

        // what each node serves right now
        group.MapGet("/routing", async (IRoutingStore routing, CancellationToken ct) =>
            Results.Json(await routing.GetAsync(ct)));

        // operator pins
        group.MapGet("/pins", async (PlacementEngine placement, CancellationToken ct) =>
        {
            // ManualPins is read only after this refresh has completed.
            await placement.RefreshAsync(ct);
            return Results.Json(placement.ManualPins.Select(p =>
                new { layer = p.Key, nodes = p.Value }));
        });
        group.MapPost("/pins", async (PlacementEngine placement, PinDto dto, CancellationToken ct) =>
        {
            // The pattern rejects both a null array and an empty one, so a POST can never send an
            // empty node list; a blank layer fails too.
            if (string.IsNullOrWhiteSpace(dto.Layer) || dto.Nodes is not { Length: > 0 })
            {
                return Results.BadRequest("Layer and at least one node are required.");
            }
            await placement.SetPinAsync(dto.Layer, dto.Nodes, ct);
            return Results.Json(new { layer = dto.Layer, nodes = dto.Nodes });
        });
        group.MapDelete("/pins/{layer}", async (PlacementEngine placement, string layer, CancellationToken ct) =>
        {
            // The node list is passed as null, a value the POST handler can never produce, and the
            // route answers 204 whatever the engine does with it.
            await placement.SetPinAsync(layer, null, ct);
            return Results.NoContent();
        });

        // label rules: attributes a node publishes, and the layers those serve
        group.MapGet("/label-rules", async (PlacementEngine placement, CancellationToken ct) =>
        {
            await placement.RefreshAsync(ct);
            return Results.Json(placement.LabelRules.Select(r => new { label = r.Key, layers = r.Value }));
        });
        // Label rules reuse PinDto with swapped meaning: Layer carries the label and Nodes carries
        // the layers, as the response mapping shows.
        group.MapPost("/label-rules", async (PlacementEngine placement, PinDto dto, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(dto.Layer) || dto.Nodes is not { Length: > 0 })
            {
                return Results.BadRequest("Layer and at least one label are required.");
            }
            await placement.SetLabelRuleAsync(dto.Layer, dto.Nodes, ct);
            return Results.Json(new { label = dto.Layer, layers = dto.Nodes });
        });
        group.MapDelete("/label-rules/{layer}", async (PlacementEngine placement, string layer, CancellationToken ct) =>
        {
            await placement.SetLabelRuleAsync(layer, null, ct);
            return Results.NoContent();
        });

        // joining the cluster with a join token; the node keeps the credential it is handed
        group.MapPost("/join", async (
            IClusterAuthority authority, IOptions<MapSystemCoreOptions> core, JoinDto dto,
            HttpContext ctx, CancellationToken ct) =>
        {
            // Address is optional and may be null; only the node id and the join token are checked
            // before calling the authority.
            if (string.IsNullOrWhiteSpace(dto.NodeId) || string.IsNullOrWhiteSpace(dto.JoinToken))
            {
                return Results.BadRequest(new { error = "nodeId and joinToken are required." });
            }
            var result = await authority.JoinAsync(dto.NodeId, dto.JoinToken, dto.Address,
                core.Value.NodeId, ct);
            // A refused join answers 401 with the authority's own reason text rather than a bare
            // status.
            if (!result.Accepted)
            {
                return Results.Json(new { error = result.Reason }, statusCode: StatusCodes.Status401Unauthorized);
            }
            // The issued token leaves the server only in this response body; the note tells the
            // operator where to keep it.
            return Results.Json(new
            {
                nodeId = result.NodeId,
                token = result.Token,
                issuedBy = core.Value.NodeId,
                note = "Store this token in <data-directory>/node.token. It is shown only once.",
            });
        });

        // credentials: who may join
        group.MapGet("/credentials", async (IClusterAuthority authority, ClusterIdentity identity, CancellationToken ct) =>
        {
            // Credentials are listed before the bootstrap check, and the JSON exposes only the
            // listed record fields.
            var creds = await authority.ListAsync(ct);
            return Results.Json(new
            {
                enabled = authority.Enabled,
                bootstrapPending = await authority.IsBootstrapPendingAsync(ct),
                thisNode = new
                {
                    id = identity.NodeId,
                    authorized = identity.IsAuthorized,
                    problem = identity.AuthorizationProblem,
                },
                nodes = creds.Select(c => new
                {
                    c.NodeId, c.IsActive, c.IssuedUtc, c.RevokedUtc, c.IssuedTo, c.IssuedBy, c.LastSeenUtc,
                }),
            });
        });
        // revoking keeps the record: the node cannot come back without operator action
        group.MapDelete("/credentials/{nodeId}", async (
            IClusterAuthority authority, IOptions<MapSystemCoreOptions> core, string nodeId, CancellationToken ct) =>
        {
            // Case-insensitive, so asking to revoke "NODE-A" from node "node-a" still gets 400
            // instead of reaching the authority.
            if (string.Equals(nodeId, core.Value.NodeId, StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest(new { error = "A node cannot revoke its own credential." });
            }
            // A false result from RevokeAsync becomes 404 with the id echoed in the message; true
            // returns the id with 200.
            return await authority.RevokeAsync(nodeId, ct)
                ? Results.Json(new { nodeId })
                : Results.NotFound(new { error = $"No active credential for '{nodeId}'." });
        });
        // decommissioning: a retired node does not reappear
        group.MapDelete("/credentials/{nodeId}/record", async (
            IClusterAuthority authority, string nodeId, CancellationToken ct) =>
        {
            // Unlike revocation, this route answers 204 without a body on success and a bare 404
            // when ForgetAsync returns false.
            return await authority.ForgetAsync(nodeId, ct) ? Results.NoContent() : Results.NotFound();
        });

        // diagnostics: checks for topologies that are valid but surprising
        group.MapGet("/diagnostics", async (
            INodeRegistry registry, ILeaderElection leader, IOptions<MapSystemCoreOptions> core,
            IOptions<OrchestratorOptions> orch, IOptions<TilesOptions> tiles,
            IClusterAuthority authority, ClusterIdentity identity, CancellationToken ct) =>
        {
            var nodes = await registry.GetLiveNodesAsync(ct);
            var clustered = !string.IsNullOrWhiteSpace(core.Value.Redis);
            // Blank versions are dropped and the rest deduplicated exactly, so nodes on "1.2",
            // "1.2" and "1.3" yield two entries and trigger the mixed-version warning.
            var versions = nodes.Select(n => n.Version).Where(v => !string.IsNullOrEmpty(v)).Distinct().ToList();

            var warnings = new List<string>();

            // Every warning below is checked independently, so several can appear together; most
            // need more than one live node.
            if (!clustered && nodes.Count > 1)
            {
                warnings.Add("Redis is not configured: catalogue, session keys and pins are not shared between nodes.");
            }
            // Fires only when clustered with several nodes and this node is neither the current
            // leader nor configured as a control-plane candidate.
            if (clustered && nodes.Count > 1 && !leader.IsLeader && !orch.Value.IsControlPlane)
            {
                warnings.Add("This node is not a control-plane candidate; only the leader publishes the routing table.");
            }
            if (nodes.Count > 1 && versions.Count > 1)
            {
                warnings.Add("Nodes run different versions: " + string.Join(", ", versions));
            }
            // Any CacheProvider other than "redis" in any letter case, a null value included, is
            // treated as node-local.
            if (nodes.Count > 1 && !string.Equals(tiles.Value.CacheProvider, "redis", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("The tile cache is node-local (sqlite): every node builds its own pyramid. Use CacheProvider=redis or a shared disk for a common cache.");
            }
            if (nodes.Count > 1 && nodes.Any(n => string.IsNullOrWhiteSpace(n.BaseAddress)))
            {
                warnings.Add("Some nodes publish no address (MapSystem:Orchestrator:NodeAddress); the gateway cannot route to them.");
            }
            // Checked only when clustered; without Redis the bootstrap state is not queried.
            if (clustered && await authority.IsBootstrapPendingAsync(ct))
            {
                warnings.Add("No cluster join token is set: nodes can join without authentication. Give the first node MapSystem:Cluster:JoinToken.");
            }
            // A null or empty AuthorizationProblem adds nothing; any non-empty text is appended to
            // the warning as reported.
            if (identity.AuthorizationProblem is { Length: > 0 } problem)
            {
                warnings.Add("This node is not registered in the cluster: " + problem + ". Restart it with the join token.");
            }

            // The configured timings and replication factor are echoed back alongside the
            // warnings.
            return Results.Json(new
            {
                clustered,
                leaderIsUs = leader.IsLeader,
                isControlPlane = orch.Value.IsControlPlane,
                nodeCount = nodes.Count,
                versions,
                cacheProvider = tiles.Value.CacheProvider,
                replicationFactor = orch.Value.ReplicationFactor,
                heartbeatSeconds = orch.Value.HeartbeatSeconds,
                reconcileSeconds = orch.Value.ReconcileSeconds,
                warnings,
            });
        });

        return app;
    }

    /// <summary>
    /// Shared body for pins and label rules; which field is the key depends on the route.
    /// </summary>
    public sealed record PinDto(string Layer, string[] Nodes);

    /// <summary>
    /// Version is bound from the request body, but the join handler does not read it.
    /// </summary>
    public sealed record JoinDto(string NodeId, string JoinToken, string? Address, string? Version);
}
