/*
 * Runs whole program instances built by MapSystemFactory from settings made by Node, seeds a
 * workspace through the catalog writer, then polls with Until while the background heartbeat,
 * election and placement loops act. A node given no prefix runs alone without Redis. Nodes given a
 * prefix share one Redis and keep their keys under it. Each shared test deletes those keys in a
 * finally block through DropKeysAsync. Each test uses its own ports, and the shared tests use a
 * fresh random prefix, so runs do not read each other's registry or routing.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Orchestrator;
using MapSystem.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Xunit;

namespace MapSystem.Tests.Orchestrator;

/// <summary>
/// The orchestrator's jobs through the program's own start: node registry, leader election and
/// placement, alone and over a shared Redis.
/// </summary>
public sealed class OrchestratorTests
{
    /// <summary>Settings of one control-plane node; the node address is this machine's loopback.</summary>
    internal static Dictionary<string, string?> Node(string nodeId, int port, string? prefix = null, string? joinToken = null)
    {
        // The 2-second heartbeat and 5-second reconcile keep the loops short next to Until's
        // 40-second limit, so several rounds fit inside one wait.
        var settings = new Dictionary<string, string?>
        {
            ["MapSystem:NodeId"] = nodeId,
            ["MapSystem:Orchestrator:NodeAddress"] = $"http://127.0.0.1:{port}",
            ["MapSystem:Orchestrator:IsControlPlane"] = "true",
            ["MapSystem:Orchestrator:HeartbeatSeconds"] = "2",
            ["MapSystem:Orchestrator:ReconcileSeconds"] = "5",
        };
        // Redis is set only together with a key prefix, so every shared-Redis node writes under a
        // prefix that DropKeysAsync can later find.
        if (prefix is not null)
        {
            settings["MapSystem:Redis"] = TestEnv.Redis;
            settings["MapSystem:RedisKeyPrefix"] = prefix;
        }
        // Without a token the key is left out entirely. The tests pass the same token to nodes
        // meant to join and a different one to a node meant to be refused.
        if (joinToken is not null) settings["MapSystem:Cluster:JoinToken"] = joinToken;
        return settings;
    }

    /// <summary>A workspace with WMS layers on a file store.</summary>
    internal static Workspace Workspace(string id, params string[] layers) => new()
    {
        Id = id,
        DataStores = [new DataStoreConfig { Id = "files", Kind = DataStoreKind.GeoPackage, ConnectionString = "/tmp/none.gpkg" }],
        Layers = layers.Select(l => new LayerConfig
        {
            Id = l, DataStoreId = "files", Status = LayerStatus.Published, Protocols = ServiceProtocols.Wms,
        }).ToList(),
    };

    /// <summary>Waits until the condition holds, failing after 40 seconds.</summary>
    internal static async Task Until(Func<Task<bool>> condition, string what)
    {
        // The deadline is fixed once, before the first check. A condition already true returns at
        // once, and after 40 seconds Assert.Fail throws out of the loop.
        var deadline = DateTime.UtcNow.AddSeconds(40);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail("Timed out waiting for: " + what);
            // Polling every 250 ms gives about 160 checks before the deadline.
            await Task.Delay(250);
        }
    }

    /// <summary>Deletes every key a test wrote under its prefix.</summary>
    internal static async Task DropKeysAsync(string prefix)
    {
        // A separate connection is opened, so the keys can still be dropped after the nodes' own
        // connections are gone.
        using var redis = await ConnectionMultiplexer.ConnectAsync(TestEnv.Redis);
        // Keys are listed from the first endpoint only, using the pattern prefix + ":*".
        var server = redis.GetServer(redis.GetEndPoints()[0]);
        foreach (var key in server.Keys(pattern: prefix + ":*")) await redis.GetDatabase().KeyDeleteAsync(key);
    }

    /// <summary>
    /// Runs with no prefix, so a single node without Redis must register itself, win the election
    /// and place every layer on itself.
    /// </summary>
    [Fact]
    public async Task SingleNodeRegistersLeadsAndPlacesTheCatalogsLayers()
    {
        using var factory = new MapSystemFactory(Node("solo", 5301));
        var services = factory.Services;
        // The workspace is written before the waits, so reconcile has both layers to place.
        await services.GetRequiredService<ICatalogWriter>().UpsertWorkspaceAsync(Workspace("w1", "roads", "rivers"));

        var registry = services.GetRequiredService<INodeRegistry>();
        var routing = services.GetRequiredService<IRoutingStore>();
        await Until(async () => (await registry.GetLiveNodesAsync()).Any(n => n.NodeId == "solo" && n.BaseAddress == "http://127.0.0.1:5301"), "self registration");
        await Until(() => Task.FromResult(services.GetRequiredService<ILeaderElection>().IsLeader), "leadership");
        // Exactly two placements are expected, one each for roads and rivers, and both may name
        // only "solo".
        await Until(async () => (await routing.GetAsync()).Count(p => p.WorkspaceId == "w1" && p.NodeIds.SequenceEqual(["solo"])) == 2, "placements");

        // Pins and label rules go to the placement store and come back on the next refresh.
        var engine = services.GetRequiredService<PlacementEngine>();
        // "gone" is never registered, so this pin names one dead node and one live node.
        await engine.SetPinAsync("w1:roads", ["gone", "solo"]);
        await engine.SetLabelRuleAsync("w1:rivers", ["fast"]);
        // The asserts read ManualPins and LabelRules only after RefreshAsync, which brings back
        // what the two setters stored.
        await engine.RefreshAsync();
        // The pin is kept as written, including the node that is not live.
        Assert.Equal(["gone", "solo"], engine.ManualPins["w1:roads"]);
        Assert.Equal(["fast"], engine.LabelRules["w1:rivers"]);
        // A pin whose nodes are all gone no longer holds the layer.
        await engine.SetPinAsync("w1:roads", ["gone"]);
        // Plan is called directly with the live node list. The pin now names only "gone", and the
        // plan still puts the layer on "solo".
        var plan = engine.Plan([("w1", "roads")], await registry.GetLiveNodesAsync());
        Assert.Equal(["solo"], plan.Single().NodeIds);
    }

    [Fact]
    public async Task TwoNodesOnOneRedisShareRegistryLeaderAndPlacements()
    {
        // The prefix takes the first 10 hex characters of a new GUID, so parallel or repeated runs
        // never share keys.
        var prefix = "mstest-" + Guid.NewGuid().ToString("N")[..10];
        try
        {
            using var a = new MapSystemFactory(Node("node-a", 5311, prefix, "join-secret"));
            using var b = new MapSystemFactory(Node("node-b", 5312, prefix, "join-secret"));
            // Both nodes get the same join token and prefix, and each writes the workspace through
            // its own catalog writer.
            MapSystemFactory[] nodes = [a, b];
            foreach (var node in nodes)
                await node.Services.GetRequiredService<ICatalogWriter>().UpsertWorkspaceAsync(Workspace("w1", "roads", "rivers"));

            foreach (var node in nodes)
                await Until(async () => (await node.Services.GetRequiredService<INodeRegistry>().GetLiveNodesAsync())
                    .Select(n => n.NodeId).Order().SequenceEqual(["node-a", "node-b"]), "both nodes in the registry");
            await Until(() => Task.FromResult(nodes.Count(n => n.Services.GetRequiredService<ILeaderElection>().IsLeader) == 1), "one leader");
            // Leadership is read again after the wait, to check that exactly one leader still
            // holds.
            Assert.Equal(1, nodes.Count(n => n.Services.GetRequiredService<ILeaderElection>().IsLeader));

            // A pin set on the follower reaches the leader, whose routing both nodes read.
            var follower = nodes.Single(n => !n.Services.GetRequiredService<ILeaderElection>().IsLeader);
            // The factories carry no id here, so the follower's id comes from which factory
            // reference it is.
            var followerId = follower == a ? "node-a" : "node-b";
            await follower.Services.GetRequiredService<PlacementEngine>().SetPinAsync("w1:roads", [followerId]);
            // Both nodes must see roads routed to the follower alone. The pin was written on the
            // follower, so it had to pass through the shared store and the leader's placement.
            foreach (var node in nodes)
                await Until(async () => (await node.Services.GetRequiredService<IRoutingStore>().GetAsync())
                    .Any(p => p.LayerId == "roads" && p.NodeIds.SequenceEqual([followerId])), "the pinned placement on every node");
        }
        finally
        {
            // The using declarations in the try block dispose both nodes before this finally block
            // runs, so nothing writes new keys while they are deleted.
            await DropKeysAsync(prefix);
        }
    }

    [Fact]
    public async Task NodeJoinsWithTheJoinTokenAndAWrongTokenIsRefused()
    {
        var prefix = "mstest-" + Guid.NewGuid().ToString("N")[..10];
        try
        {
            using var first = new MapSystemFactory(Node("node-a", 5321, prefix, "join-secret"));
            using var joiner = new MapSystemFactory(Node("node-b", 5322, prefix, "join-secret"));
            using var intruder = new MapSystemFactory(Node("node-x", 5323, prefix, "wrong-secret"));
            // The first factory is read before the other two, so its node exists before the joiner
            // and the intruder present their tokens.
            _ = first.Services; // the first node founds the cluster with its join token

            var joined = joiner.Services.GetRequiredService<ClusterIdentity>();
            Assert.True(joined.IsAuthorized);
            Assert.False(string.IsNullOrEmpty(joined.Token));
            // The founding node's authority accepts the joiner's token for the id "node-b".
            Assert.True(await first.Services.GetRequiredService<IClusterAuthority>().ValidateAsync("node-b", joined.Token!));

            var refused = intruder.Services.GetRequiredService<ClusterIdentity>();
            // A wrong join token leaves the identity unauthorized and without any token.
            Assert.False(refused.IsAuthorized);
            Assert.Null(refused.Token);
            var registry = first.Services.GetRequiredService<INodeRegistry>();
            await Until(async () => (await registry.GetLiveNodesAsync()).Any(n => n.NodeId == "node-b"), "the joined node registers");
            // The absence check runs only after node-b has shown up, so the intruder has had the
            // same time to register.
            Assert.DoesNotContain(await registry.GetLiveNodesAsync(), n => n.NodeId == "node-x");
        }
        finally
        {
            await DropKeysAsync(prefix);
        }
    }

    [Fact]
    public async Task NodeGivenASuffixedIdKeepsItAndItsTokenAfterARestart()
    {
        var prefix = "mstest-" + Guid.NewGuid().ToString("N")[..10];
        try
        {
            using var first = new MapSystemFactory(Node("node-a", 5331, prefix, "join-secret"));
            var registry = first.Services.GetRequiredService<INodeRegistry>();
            await Until(async () => (await registry.GetLiveNodesAsync()).Any(n => n.NodeId == "node-a"), "the first node registers");

            // A second machine configured with the same id is given a suffixed one; a restart on its data keeps both.
            var dir = Path.Combine(Path.GetTempPath(), "mapsystem-test-" + Guid.NewGuid().ToString("N"));
            // Both values are copied out inside the using block, so they are still available after
            // the twin is disposed.
            string assigned, token;
            // The extra argument is the data directory. The restart below reuses it, and that is
            // where the assigned id and token must persist.
            using (var twin = new MapSystemFactory(Node("node-a", 5332, prefix, "join-secret"), dir))
            {
                var identity = twin.Services.GetRequiredService<ClusterIdentity>();
                (assigned, token) = (identity.NodeId, identity.Token!);
            }
            Assert.StartsWith("node-a-", assigned);
            // Same settings, port and directory as the twin. The twin was disposed at the end of
            // its block, so port 5332 is free again.
            using var restarted = new MapSystemFactory(Node("node-a", 5332, prefix, "join-secret"), dir);
            var again = restarted.Services.GetRequiredService<ClusterIdentity>();
            Assert.Equal((assigned, token), (again.NodeId, again.Token));
        }
        finally
        {
            // Keys are dropped even when an assert fails, so a failed run leaves nothing under its
            // prefix.
            await DropKeysAsync(prefix);
        }
    }
}
