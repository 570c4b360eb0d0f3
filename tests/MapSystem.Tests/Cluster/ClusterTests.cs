/*
 * Integration tests that start MapSystemFactory instances as cluster nodes, then check the cluster
 * HTTP API, the join handshake, the gossip header check, catalog spread between nodes, tile
 * pyramid copying and distributed WMS rendering. Each test makes its own random "mstest-" key
 * prefix and removes those keys through DropKeysAsync in a finally block, so runs do not see each
 * other's Redis state. Nodes built with Node share state when they get the same prefix; the mesh
 * test gives each node its own prefix. WithTwoServingNodesAsync does the shared setup for the last
 * two tests: a PostGIS table, two Kestrel nodes and a catalog written once on node A. It hands
 * both nodes to the test only after node B sees the layer and both nodes count two live nodes.
 * Each test uses its own fixed ports.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Ogc;
using MapSystem.Orchestrator;
using MapSystem.Tests.Support;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using SkiaSharp;
using Xunit;
using static MapSystem.Tests.Orchestrator.OrchestratorTests;

namespace MapSystem.Tests.Cluster;

/// <summary>
/// The cluster API and node-to-node gossip between nodes started through the program's own start.
/// </summary>
public sealed class ClusterTests
{
    /// <summary>
    /// Fails the test on any status other than 200 before parsing, so a failing endpoint shows up
    /// as a status mismatch rather than as a JSON read error.
    /// </summary>
    private static async Task<JsonElement> GetJson(HttpClient client, string path)
    {
        using var response = await client.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Runs SQL on the test PostgreSQL.</summary>
    private static async Task SqlAsync(string sql)
    {
        // Opens a new connection for each call; the SQL may hold several statements separated by
        // semicolons, as the text from PointTable does.
        await using var cn = new NpgsqlConnection(TestEnv.Postgres);
        await cn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, cn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs <paramref name="test"/> on two shared-Redis nodes listening on this machine's loopback, each
    /// with workspace "dist": a PostGIS point layer "spots" on a new table with a red point style. The
    /// nodes, the table and the Redis keys are dropped afterwards.
    /// </summary>
    private static async Task WithTwoServingNodesAsync(int portA, int portB, Func<MapSystemFactory, MapSystemFactory, Task> test)
    {
        // Ten hex digits of a GUID make the Redis key prefix and the table name unique to this
        // run; the same prefix goes to both nodes so they share one Redis state.
        var prefix = "mstest-" + Guid.NewGuid().ToString("N")[..10];
        var table = "cluster_spots_" + Guid.NewGuid().ToString("N")[..10];
        // The table is created before the try, so a failed create drops nothing; once it exists,
        // the finally block drops it even when node start-up throws.
        await SqlAsync(PointTable(table));
        try
        {
            // UseKestrel puts each node on a real loopback port, so the two nodes can reach each
            // other over HTTP, which an in-memory test server alone cannot offer.
            using var a = new MapSystemFactory(Node("node-a", portA, prefix, "join-secret"));
            a.UseKestrel(portA);
            a.StartServer();
            using var b = new MapSystemFactory(Node("node-b", portB, prefix, "join-secret"));
            b.UseKestrel(portB);
            b.StartServer();
            // Written on node A; node B takes it from the shared Redis copy (two writers would race on B's files).
            {
                var writer = a.Services.GetRequiredService<ICatalogWriter>();
                await writer.UpsertWorkspaceAsync(new Workspace { Id = "dist" });
                await writer.UpsertDataStoreAsync("dist", new DataStoreConfig { Id = "pg", Kind = DataStoreKind.PostGis, ConnectionString = TestEnv.Postgres });
                await writer.UpsertStyleAsync("dist", new StyleConfig { Id = "red", Definition = "{\"point\":{\"color\":\"#ff0000\",\"radius\":8}}" });
                // The extent 28,38 to 32,42 in EPSG:4326 holds both rows PointTable inserts, at
                // 29,41 and 31,39.
                await writer.UpsertLayerAsync("dist", new LayerConfig
                {
                    Id = "spots", DataStoreId = "pg", SourceObject = table, GeometryColumn = "geom", GeometryType = "Point", Srid = 4326,
                    Extent = new BoundingBox(28, 38, 32, 42, 4326), Status = LayerStatus.Published, Protocols = ServiceProtocols.All,
                    StyleIds = ["red"], DefaultStyleId = "red",
                });
            }
            // Node B only gets the layer once it comes through Redis, so the check is repeated
            // through Until rather than asserted once.
            await Until(() => Task.FromResult(b.Services.GetRequiredService<ICatalog>().GetWorkspace("dist")?.FindLayer("spots") is not null), "the layer on node B");
            // Both nodes must count two live nodes before the test body runs, so the body can send
            // work to either one.
            foreach (var node in new[] { a, b })
                await Until(async () => (await node.Services.GetRequiredService<INodeRegistry>().GetLiveNodesAsync()).Count == 2, "both nodes live");
            await test(a, b);
        }
        finally
        {
            // The using blocks inside the try have already disposed both nodes when this cleanup
            // runs.
            await SqlAsync($"DROP TABLE IF EXISTS {table}");
            await DropKeysAsync(prefix);
        }
    }

    /// <summary>
    /// Builds SQL that enables PostGIS, creates the table with an SRID 4326 point column and
    /// inserts two points, at 29,41 and 31,39.
    /// </summary>
    private static string PointTable(string table) =>
        $"CREATE EXTENSION IF NOT EXISTS postgis; CREATE TABLE {table} (id serial PRIMARY KEY, geom geometry(Point,4326));" +
        $"INSERT INTO {table} (geom) VALUES (ST_SetSRID(ST_MakePoint(29, 41), 4326)), (ST_SetSRID(ST_MakePoint(31, 39), 4326));";

    /// <summary>
    /// The nodes are not put on Kestrel here; they share one prefix, and every API call goes to
    /// node A through a signed-in admin client.
    /// </summary>
    [Fact]
    public async Task ClusterApiListsNodesAndManagesPinsLabelRulesAndCredentials()
    {
        var prefix = "mstest-" + Guid.NewGuid().ToString("N")[..10];
        try
        {
            using var a = new MapSystemFactory(Node("node-a", 5411, prefix, "join-secret"));
            using var b = new MapSystemFactory(Node("node-b", 5412, prefix, "join-secret"));
            // The workspace is written on both nodes directly, so the pins and rules below never
            // wait on catalog replication.
            foreach (var node in new[] { a, b })
                await node.Services.GetRequiredService<ICatalogWriter>().UpsertWorkspaceAsync(Workspace("w1", "roads", "rivers"));
            var client = await Admin.AdminClient.SignedInAdminAsync(a);

            // Node registration and leader choice happen in the background, so both are awaited
            // rather than read once; either node may be the leader.
            await Until(async () => (await GetJson(client, "/api/cluster/nodes")).GetProperty("nodes").GetArrayLength() == 2, "both nodes listed");
            await Until(async () => (await GetJson(client, "/api/cluster/nodes")).GetProperty("leaderId").GetString() is "node-a" or "node-b", "a leader");

            // A pin moves the layer onto the pinned node; unpinning removes it.
            (await client.PostAsJsonAsync("/api/cluster/pins", new { layer = "w1:roads", nodes = new[] { "node-b" } })).EnsureSuccessStatusCode();
            Assert.Contains("node-b", (await GetJson(client, "/api/cluster/pins")).ToString());
            // The routing entry for roads must list exactly node-b, compared as the raw JSON text
            // of its array.
            await Until(async () => (await GetJson(client, "/api/cluster/routing")).EnumerateArray()
                .Any(p => p.GetProperty("layerId").GetString() == "roads" && p.GetProperty("nodeIds").ToString() == "[\"node-b\"]"), "the pinned route");
            // The pin is addressed as workspace:layer in the path; a 204 followed by an empty pin
            // list shows that it was removed.
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/cluster/pins/w1:roads")).StatusCode);
            Assert.Equal(0, (await GetJson(client, "/api/cluster/pins")).GetArrayLength());

            (await client.PostAsJsonAsync("/api/cluster/label-rules", new { layer = "w1:rivers", nodes = new[] { "fast" } })).EnsureSuccessStatusCode();
            Assert.Contains("fast", (await GetJson(client, "/api/cluster/label-rules")).ToString());
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/cluster/label-rules/w1:rivers")).StatusCode);
            Assert.Equal(0, (await GetJson(client, "/api/cluster/label-rules")).GetArrayLength());

            // Credentials: a node cannot revoke itself; a revoked record stays until it is forgotten.
            var credentials = (await GetJson(client, "/api/cluster/credentials")).GetProperty("nodes");
            // Order() makes the comparison independent of the order in which the API lists the
            // nodes.
            Assert.Equal(["node-a", "node-b"], credentials.EnumerateArray().Select(c => c.GetProperty("nodeId").GetString()).Order());
            Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync("/api/cluster/credentials/node-a")).StatusCode);
            // Revoking node-b returns 200 and keeps its record with isActive false; only the
            // /record delete removes it, and a second delete of the record returns 404.
            Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/cluster/credentials/node-b")).StatusCode);
            var revoked = (await GetJson(client, "/api/cluster/credentials")).GetProperty("nodes").EnumerateArray()
                .Single(c => c.GetProperty("nodeId").GetString() == "node-b");
            Assert.False(revoked.GetProperty("isActive").GetBoolean());
            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/cluster/credentials/node-b/record")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/cluster/credentials/node-b/record")).StatusCode);

            var diagnostics = await GetJson(client, "/api/cluster/diagnostics");
            Assert.True(diagnostics.GetProperty("clustered").GetBoolean());
            Assert.True(diagnostics.GetProperty("isControlPlane").GetBoolean());
        }
        finally
        {
            await DropKeysAsync(prefix);
        }
    }

    /// <summary>
    /// Only one node is built; the join is requested for node-c, which never runs, to get a token
    /// that is then sent back as gossip headers.
    /// </summary>
    [Fact]
    public async Task JoinIssuesANodeTokenThatTheGossipFilterAccepts()
    {
        var prefix = "mstest-" + Guid.NewGuid().ToString("N")[..10];
        try
        {
            using var a = new MapSystemFactory(Node("node-a", 5421, prefix, "join-secret"));
            var client = a.CreateClient();

            // A join with the wrong join token is refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized,
                (await client.PostAsJsonAsync("/api/cluster/join", new { nodeId = "node-c", joinToken = "wrong" })).StatusCode);
            using var joined = await client.PostAsJsonAsync("/api/cluster/join", new { nodeId = "node-c", joinToken = "join-secret" });
            joined.EnsureSuccessStatusCode();
            // The issued node token is read from the token property of the join response.
            var token = (await joined.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();

            // Puts the node id and token in the X-MapSystem headers that the gossip filter reads;
            // a new message is built for each send, because HttpClient does not send the same
            // HttpRequestMessage twice.
            HttpRequestMessage Gossip(string nodeToken)
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "/api/cluster/gossip/credential/node-c");
                request.Headers.Add("X-MapSystem-Node", "node-c");
                request.Headers.Add("X-MapSystem-Token", nodeToken);
                return request;
            }
            // The issued token passes the filter; another token for the same node id gets 401.
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Gossip(token!))).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Gossip("not-the-token"))).StatusCode);
        }
        finally
        {
            await DropKeysAsync(prefix);
        }
    }

    [Fact]
    public async Task InMeshModeAWorkspaceSavedOnOneNodeReachesTheOther()
    {
        // Each mesh node keeps its own Redis state; two key prefixes stand for two Redis servers.
        string prefixA = "mstest-" + Guid.NewGuid().ToString("N")[..10], prefixB = "mstest-" + Guid.NewGuid().ToString("N")[..10];
        // These addresses match the Kestrel ports the two nodes are started on.
        const string addressA = "http://127.0.0.1:47831", addressB = "http://127.0.0.1:47832";
        try
        {
            var settingsA = Node("node-a", 47831, prefixA, "join-secret");
            settingsA["MapSystem:Cluster:Mode"] = "Mesh";
            settingsA["MapSystem:Cluster:Peers:0"] = addressB;
            using var a = new MapSystemFactory(settingsA);
            a.UseKestrel(47831);
            a.StartServer();

            var settingsB = Node("node-b", 47832, prefixB, "join-secret");
            settingsB["MapSystem:Cluster:Mode"] = "Mesh";
            // B joins through A's address, so A is started first and answers by the time B starts.
            settingsB["MapSystem:Cluster:JoinAddress"] = addressA;
            using var b = new MapSystemFactory(settingsB);
            b.UseKestrel(47832);
            b.StartServer();

            // The second node joined through the first one and holds the token it was issued.
            var identity = b.Services.GetRequiredService<ClusterIdentity>();
            // B's start-up must have finished the join: A's authority accepts the token B holds
            // for node-b.
            Assert.True(identity.IsAuthorized);
            Assert.True(await a.Services.GetRequiredService<IClusterAuthority>().ValidateAsync("node-b", identity.Token!));

            await a.Services.GetRequiredService<ICatalogWriter>().UpsertWorkspaceAsync(Workspace("meshed"));
            var catalogB = b.Services.GetRequiredService<ICatalog>();
            // The workspace is written only on A, and B keeps its own prefix, so it can reach B
            // only from node to node.
            await Until(() => Task.FromResult(catalogB.GetWorkspace("meshed") is not null), "the workspace on the second node");
        }
        finally
        {
            await DropKeysAsync(prefixA);
            await DropKeysAsync(prefixB);
        }
    }

    /// <summary>
    /// Fetches one WMTS tile for a styled layer and for an unstyled one on node A, then copies each
    /// pyramid to node B and checks that the grid set, format and tile count match.
    /// </summary>
    [Fact]
    public Task TilePyramidCopiedToAnotherNodeArrives() =>
        WithTwoServingNodesAsync(47841, 47842, async (a, b) =>
        {
            // Redirects are off and the base address is A's Kestrel address; the login response is
            // disposed unread, and the client keeps the session cookie for the admin calls.
            var admin = a.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri("http://127.0.0.1:47841") });
            (await admin.PostAsync("/api/auth/login-form", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["username"] = "admin", ["password"] = "admin",
            }))).Dispose();
            // "plain" has no style, so its WMTS STYLE=default pyramid is stored with none.
            var spots = a.Services.GetRequiredService<ICatalog>().GetWorkspace("dist")!.FindLayer("spots")!;
            // plain reads the same table as spots but has no StyleIds.
            await a.Services.GetRequiredService<ICatalogWriter>().UpsertLayerAsync("dist", new LayerConfig
            {
                Id = "plain", DataStoreId = "pg", SourceObject = spots.SourceObject, GeometryColumn = "geom", GeometryType = "Point",
                Srid = 4326, Status = LayerStatus.Published, Protocols = ServiceProtocols.All,
            });
            foreach (var (layer, style) in new[] { ("spots", "red"), ("plain", "") })
            {
                (await admin.GetAsync($"/wmts?SERVICE=WMTS&VERSION=1.0.0&REQUEST=GetTile&LAYER=dist:{layer}&STYLE=default&TILEMATRIXSET=WebMercatorQuad&TILEMATRIX=0&TILEROW=0&TILECOL=0&FORMAT=image/png")).EnsureSuccessStatusCode();
                // The single tile request must leave exactly one pyramid in A's inventory, and
                // none on B before the copy.
                var pyramid = Assert.Single(a.Services.GetRequiredService<TilePyramidTransfer>().Inventory("dist", layer));
                // The empty string in the tuple stands for no style, and a null Style is read as
                // empty for the comparison.
                Assert.Equal(style, pyramid.Style ?? "");
                Assert.Empty(b.Services.GetRequiredService<TilePyramidTransfer>().Inventory("dist", layer));

                // The copy names the pyramid by grid set, format and style and targets node-b by
                // its id.
                using var copied = await admin.PostAsJsonAsync("/api/tilecache/copy", new
                {
                    workspace = "dist", layer, gridSet = pyramid.GridSet, format = pyramid.Format, style, targetNodeId = "node-b",
                });
                Assert.Equal(HttpStatusCode.OK, copied.StatusCode);
                // B's inventory is read right after the response, with no wait, so B must already
                // hold the pyramid when the 200 arrives.
                var arrived = Assert.Single(b.Services.GetRequiredService<TilePyramidTransfer>().Inventory("dist", layer));
                Assert.Equal((pyramid.GridSet, pyramid.Format, pyramid.TileCount), (arrived.GridSet, arrived.Format, arrived.TileCount));
            }
        });

    /// <summary>
    /// Renders the same GetMap twice on node A, once across the cluster and once locally, and
    /// requires identical pixels.
    /// </summary>
    [Fact]
    public Task DistributedWmsRenderReturnsTheSameImageAsALocalOne() =>
        WithTwoServingNodesAsync(47851, 47852, async (a, b) =>
        {
            var client = a.CreateClient();
            const string getMap = "/wms?SERVICE=WMS&VERSION=1.1.1&REQUEST=GetMap&LAYERS=dist:spots&STYLES=&SRS=EPSG:4326&BBOX=28,38,32,42&WIDTH=400&HEIGHT=400&FORMAT=image/png";
            using var distributed = await client.GetAsync(getMap);
            Assert.Equal(HttpStatusCode.OK, distributed.StatusCode);
            // The distributed render is marked by the X-MapSystem-Render header containing
            // remote=1.
            Assert.Contains("remote=1", distributed.Headers.GetValues("X-MapSystem-Render").Single());
            // A background colour keeps the render on this node.
            using var local = await client.GetAsync(getMap + "&BGCOLOR=0xFFFFFF");
            Assert.Equal(HttpStatusCode.OK, local.StatusCode);
            // The local render carries no render header at all.
            Assert.False(local.Headers.Contains("X-MapSystem-Render"));

            using var distributedImage = SKBitmap.Decode(await distributed.Content.ReadAsByteArrayAsync());
            using var localImage = SKBitmap.Decode(await local.Content.ReadAsByteArrayAsync());
            // Equal pixel arrays also need equal sizes, and the two requests differ only in
            // BGCOLOR.
            Assert.Equal(localImage.Pixels, distributedImage.Pixels);
            // At least one pixel must be red from the style's #ff0000 points, so two equal blank
            // images cannot pass.
            Assert.Contains(distributedImage.Pixels, p => p.Red > 200 && p.Green < 80);
        });
}
