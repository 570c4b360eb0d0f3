/*
 * Registers the HTTP routes that cluster nodes call on one another. They cover workspace and
 * catalog replication, heartbeats, routing, credentials, join-token hashes, leader leases,
 * tile-pyramid copying, band rendering and data-protection key exchange. Every route sits in one
 * group whose filter runs before the handler. It answers 503 while the cluster authority is
 * disabled, and 401 unless both identity headers are present and validate. Several POST handlers
 * unwrap a JSON string carried inside a DTO, deserialize it, answer 400 on a null result, pass the
 * object to the mesh receiver and answer 204.
 */
using System.Text.Json;
using System.IO;
using MapSystem.Core.Catalog;
using MapSystem.Orchestrator;
using MapSystem.Orchestrator.Models;
using MapSystem.Rendering;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace MapSystem.Ogc;

/// <summary>
/// Inter-node gossip endpoints; a group filter validates the presenting node
/// against the local credential store and refuses every call while mesh auth
/// is disabled.
/// </summary>
public static class ClusterGossipEndpoints
{
    /// <summary>
    /// Request bodies for the workspace-removal and credential-forget routes, each carrying a
    /// single identifier.
    /// </summary>
    public sealed record WorkspaceIdDto(string WorkspaceId);
    public sealed record NodeIdDto(string NodeId);

    /// <summary>
    /// Extension method that returns the builder it was given, so route registration can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapMapSystemClusterGossip(this IEndpointRouteBuilder app)
    {
        // Antiforgery checks are turned off for every route in the group, so peer POSTs need no
        // antiforgery token.
        var g = app.MapGroup("/api/cluster/gossip").DisableAntiforgery();
        // Every inter-node call co-presents its identity (X-MapSystem-Node
        // + X-MapSystem-Token); the pair is verified against the local
        // credential store before the handler runs.
        g.AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            var authority = http.RequestServices.GetRequiredService<IClusterAuthority>();
            // The enabled check comes before the headers are read, so a node with mesh auth off
            // answers 503 to every gossip call, even one carrying valid headers.
            if (!authority.Enabled)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }
            var node = http.Request.Headers["X-MapSystem-Node"].ToString();
            var token = http.Request.Headers["X-MapSystem-Token"].ToString();
            // An empty or whitespace header short-circuits to 401 without calling ValidateAsync.
            // The request's abort token is passed so validation can stop when the caller
            // disconnects.
            if (string.IsNullOrWhiteSpace(node) || string.IsNullOrWhiteSpace(token)
                || !await authority.ValidateAsync(node, token, http.RequestAborted))
            {
                return Results.Unauthorized();
            }
            return await next(ctx);
        });

        g.MapPost("/workspace", async ([FromServices] IMeshReceiver mesh, WorkspaceGossip dto, CancellationToken ct) =>
        {
            // The workspace arrives as a JSON string and is parsed with the catalog's own
            // serializer options. Malformed JSON makes Deserialize throw rather than reach the 400
            // branch; only a literal null yields BadRequest.
            var ws = JsonSerializer.Deserialize<MapSystem.Core.Domain.Workspace>(
                dto.Json, CatalogJson.Options);
            if (ws is null) return Results.BadRequest();
            await mesh.ApplyWorkspaceAsync(ws, ct);
            return Results.NoContent();
        });

        g.MapPost("/workspace-removed", async ([FromServices] IMeshReceiver mesh, WorkspaceIdDto dto, CancellationToken ct) =>
        {
            await mesh.RemoveWorkspaceAsync(dto.WorkspaceId, ct);
            return Results.NoContent();
        });

        g.MapPost("/change", async ([FromServices] IMeshReceiver mesh, ChangeGossip dto, CancellationToken ct) =>
        {
            var change = JsonSerializer.Deserialize<CatalogChange>(dto.Json, CatalogJson.Options);
            if (change is null) return Results.BadRequest();
            await mesh.ApplyChangeAsync(change, ct);
            return Results.NoContent();
        });

        // Lists the workspace ids the receiver reports as held locally, serialized as JSON.
        g.MapGet("/workspaces", async ([FromServices] IMeshReceiver mesh, CancellationToken ct) =>
            Results.Json(await mesh.LocalWorkspaceIdsAsync(ct)));

        // Reads straight from the catalog, not the mesh receiver. It wraps the serialized
        // workspace in the same WorkspaceGossip shape the /workspace POST accepts, so that body
        // can be posted unchanged to a peer's /workspace route.
        g.MapGet("/workspace/{id}", async (ICatalog catalog, string id, CancellationToken ct) =>
        {
            var ws = catalog.GetWorkspace(id);
            return ws is null ? Results.NotFound()
                : Results.Json(new WorkspaceGossip(JsonSerializer.Serialize(ws, CatalogJson.Options), id));
        });

        g.MapPost("/heartbeat", async ([FromServices] IMeshReceiver mesh, HeartbeatGossip dto, CancellationToken ct) =>
        {
            // Unlike the workspace and change routes, the heartbeat, routing and credential
            // payloads are parsed with default serializer options.
            var node = JsonSerializer.Deserialize<NodeInfo>(dto.Json);
            if (node is null) return Results.BadRequest();
            // The TTL is floored at five seconds: a TtlSeconds of 0 or 2 becomes 5, while 30 stays
            // 30.
            await mesh.ApplyHeartbeatAsync(node, TimeSpan.FromSeconds(Math.Max(5, dto.TtlSeconds)), ct);
            return Results.NoContent();
        });

        g.MapPost("/map", async ([FromServices] IMeshReceiver mesh, MapGossip dto, CancellationToken ct) =>
        {
            // Kind and map are handed to the receiver as received; nothing is parsed here.
            await mesh.ApplyMapAsync(dto.Kind, dto.Map, ct);
            return Results.NoContent();
        });

        g.MapPost("/routing", async ([FromServices] IMeshReceiver mesh, RoutingGossip dto, CancellationToken ct) =>
        {
            var layers = JsonSerializer.Deserialize<List<LayerPlacement>>(dto.Json);
            if (layers is null) return Results.BadRequest();
            await mesh.ApplyRoutingAsync(layers, ct);
            return Results.NoContent();
        });

        g.MapPost("/credential", async ([FromServices] IMeshReceiver mesh, CredentialGossip dto, CancellationToken ct) =>
        {
            var c = JsonSerializer.Deserialize<NodeCredential>(dto.Json);
            if (c is null) return Results.BadRequest();
            await mesh.ApplyCredentialAsync(c, ct);
            return Results.NoContent();
        });

        g.MapGet("/credential/{nodeId}", async ([FromServices] IClusterAuthority authority, string nodeId, CancellationToken ct) =>
        {
            // Scans the authority's full credential list for a case-insensitive node-id match. If
            // several ids differ only by case, the first listed wins.
            var c = (await authority.ListAsync(ct))
                .FirstOrDefault(x => string.Equals(x.NodeId, nodeId, StringComparison.OrdinalIgnoreCase));
            return c is null ? Results.NotFound() : Results.Json(new CredentialGossip(JsonSerializer.Serialize(c)));
        });

        // Handled by the authority directly rather than through the mesh receiver.
        g.MapPost("/credential-forgotten", async ([FromServices] IClusterAuthority authority, NodeIdDto dto, CancellationToken ct) =>
        {
            await authority.ForgetAsync(dto.NodeId, ct);
            return Results.NoContent();
        });

        g.MapPost("/jointoken", async ([FromServices] IMeshReceiver mesh, JoinTokenGossip dto, CancellationToken ct) =>
        {
            await mesh.ApplyJoinTokenHashAsync(dto.Hash, ct);
            return Results.NoContent();
        });

        // Returns the receiver's vote on the lease request as the JSON response.
        g.MapPost("/lease", async ([FromServices] IMeshReceiver mesh, LeaseRequest request, CancellationToken ct) =>
            Results.Json(await mesh.VoteAsync(request, ct)));

        g.MapPost("/leader", async ([FromServices] IMeshReceiver mesh, LeaderAnnouncement announcement, CancellationToken ct) =>
        {
            await mesh.AcceptLeaderAsync(announcement, ct);
            return Results.NoContent();
        });

        // Tile-pyramid transfer: the inventory lists the pyramids this
        // node holds for a layer; the file route serves a pyramid's bytes
        // to a peer, and the pull command fetches one from a source node.
        g.MapGet("/pyramids", ([FromServices] TilePyramidTransfer transfer, string workspace, string layer) =>
            Results.Json(transfer.Inventory(workspace, layer)));

        g.MapGet("/pyramid-file", ([FromServices] TilePyramidTransfer transfer,
            string workspace, string layer, string gridset, string format, string? style) =>
        {
            // LocalFile can yield null for an unknown pyramid. Both that case and a path with no
            // file on disk end in 404, and style may be omitted from the query.
            var file = transfer.LocalFile(new PyramidRef(workspace, layer, gridset, format, style));
            // Tiles written lately can still sit in the write-ahead log beside the file; closing the
            // pooled connections folds the log into the file before it is served.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Range processing lets a peer fetch the file in byte ranges.
            return file is null || !File.Exists(file)
                ? Results.NotFound()
                : Results.File(file, "application/vnd.mapbox-vector-tile+sqlite3",
                    Path.GetFileName(file), enableRangeProcessing: true);
        });

        g.MapPost("/pull-pyramid", async ([FromServices] TilePyramidTransfer transfer,
            TilePyramidTransfer.PullCommand cmd, CancellationToken ct) =>
        {
            // The pull runs on this node and fetches the named pyramid from SourceAddress. The ok,
            // file and tiles values from the transfer are echoed back in a PullReply.
            var (ok, file, tiles) = await transfer.PullAsync(cmd.SourceAddress,
                new PyramidRef(cmd.Workspace, cmd.Layer, cmd.GridSet, cmd.Format, cmd.Style), ct);
            return Results.Json(new TilePyramidTransfer.PullReply(ok, file, tiles));
        });

        // Band render: the coordinator asks each worker to render its
        // horizontal band of a global output canvas (layer spec strings
        // plus a full-frame extent and band dimensions); the composite
        // is plain PNG bytes in the response, ready for the coordinator
        // to overlay at the band's offset.
        g.MapPost("/render-band", async (IMapRenderer renderer, RenderBandRequest req, CancellationToken ct) =>
        {
            // Each layer string is parsed by DistributedRenderer.ParseSpec, and an empty layer
            // list gives 400.
            var specs = req.Layers.Select(DistributedRenderer.ParseSpec).ToList();
            if (specs.Count == 0) return Results.BadRequest();
            var ext = new MapSystem.Core.Domain.BoundingBox(req.MinX, req.MinY, req.MaxX, req.MaxY, req.Srid);
            RenderResult result;
            // The fast path applies only when the caller asks for it and exactly one spec is
            // present. A single layer without the flag still goes through composite rendering.
            if (req.SingleLayerFastPath && specs.Count == 1)
            {
                var s = specs[0];
                var single = new RenderRequest(s.WorkspaceId, s.LayerId, ext,
                    req.Width, req.Height, s.StyleId, "image/png",
                    Transparent: req.Transparent, AttributeFilter: req.AttributeFilter);
                result = await renderer.RenderAsync(single, ct);
            }
            else
            {
                result = await renderer.RenderCompositeAsync(specs, ext,
                    req.Width, req.Height, "image/png",
                    transparent: req.Transparent, attributeFilter: req.AttributeFilter,
                    ct: ct);
            }
            // Both branches request image/png, and the renderer's Content bytes are returned under
            // that type.
            return Results.Bytes(result.Content, "image/png");
        });

        // Data-protection key exchange: the key-ring elements travel as a
        // JSON string array.
        g.MapGet("/dpkeys", ([FromServices] IKeyRingExchange keys) => Results.Json(keys.Export()));
        // The posted string array is handed to Import whole, and the route answers 204.
        g.MapPost("/dpkeys", ([FromServices] IKeyRingExchange keys, string[] elements) =>
        {
            keys.Import(elements);
            return Results.NoContent();
        });

        return app;
    }
}
