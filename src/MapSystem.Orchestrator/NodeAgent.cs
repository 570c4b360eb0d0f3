/*
 * Sends this node's heartbeat on a fixed interval for as long as the host runs. Capabilities are
 * probed once at construction. Each tick first checks authorization, then builds a NodeInfo from
 * options, the governor's load and the leader flag, and hands it to the registry with a TTL of
 * three intervals. When a MapSystemMetrics service is registered, the same tick reads the live
 * node list and reports cluster size, leadership, backup age and retiring state. PeerDirectory,
 * ILeaderElection and the metrics service are resolved from the service provider on each use, so
 * any of them may be unregistered.
 */
using System.Reflection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MapSystem.Core.Configuration;
using MapSystem.Core.Runtime;
using MapSystem.Orchestrator.Models;

namespace MapSystem.Orchestrator;

/// <summary>
/// Per-node background service: probes local capabilities and emits a <see cref="NodeInfo"/> heartbeat
/// through the <see cref="INodeRegistry"/> on every tick. Swap the registry for a
/// Redis-backed implementation to get real cluster visibility without changing this service.
/// </summary>
public sealed class NodeAgent : BackgroundService
{
    private readonly INodeRegistry _registry;
    private readonly ResourceGovernor _governor;
    private readonly OrchestratorOptions _options;
    private readonly MapSystemCoreOptions _core;
    private readonly ClusterOptions _cluster;
    private readonly ClusterIdentity _identity;
    private readonly IClusterAuthority _authority;
    private readonly IServiceProvider _services;
    private readonly ILogger<NodeAgent> _logger;
    /// <summary>
    /// Empty string when there is no entry assembly or it has no version.
    /// </summary>
    internal static readonly string BuildVersion =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";
    private static readonly DateTimeOffset ProcessStart =
        DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
    /// <summary>
    /// Probed once in the constructor, so every heartbeat resends this same snapshot and only the
    /// load figures change per tick.
    /// </summary>
    private readonly MapSystem.Orchestrator.Models.NodeCapabilities _capabilities;
    private bool _deniedLogged;
    private bool _removedLogged;

    public NodeAgent(
        INodeRegistry registry, ResourceGovernor governor,
        IOptions<OrchestratorOptions> options, IOptions<MapSystemCoreOptions> core, IOptions<ClusterOptions> cluster,
        ClusterIdentity identity, IClusterAuthority authority, IServiceProvider services, ILogger<NodeAgent> logger)
    {
        _registry = registry;
        _governor = governor;
        _options = options.Value;
        _core = core.Value;
        _cluster = cluster.Value;
        _identity = identity;
        _authority = authority;
        _services = services;
        _logger = logger;
        _capabilities = Probe(_options);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Floors the interval at 2 s. HeartbeatSeconds 10 gives a 10 s tick and a 30 s TTL, while
        // 0 or 1 gives 2 s and 6 s.
        var interval = TimeSpan.FromSeconds(Math.Max(2, _options.HeartbeatSeconds));
        var ttl = interval * 3; // tolerate a couple of missed heartbeats
        _logger.LogInformation("Node agent started: id={NodeId} role={Role} cores={Cores} disk={Disk}.",
            _core.NodeId, _options.Role, _capabilities.CpuCores, _capabilities.DiskClass);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Stay authorized: only a node holding a valid cluster identity may register or send heartbeats.
                if (!await IsAuthorizedAsync(stoppingToken)) { await Task.Delay(interval, stoppingToken); continue; }

                var node = new NodeInfo
                {
                    NodeId = _core.NodeId,
                    Role = _options.Role,
                    Capabilities = _capabilities,
                    LastHeartbeatUtc = DateTimeOffset.UtcNow,
                    Version = BuildVersion,
                    BaseAddress = _options.ResolveNodeAddress(),
                    IsLeader = (_services.GetService(typeof(ILeaderElection)) as ILeaderElection)?.IsLeader ?? false,
                    IsRetiring = _cluster.Retiring,
                    StartedUtc = ProcessStart,
                    CpuPercent = Math.Round(_governor.CpuPercent, 1),
                    MemoryPercent = Math.Round(_governor.MemoryPercent, 1),
                    RequestsPerSecond = 0,
                    CacheHitRatio = 0,
                };

                await _registry.HeartbeatAsync(node, ttl, stoppingToken);

                // Publish this node's view of the cluster as Prometheus gauges (nodes / leader count).
                if (_services.GetService(typeof(MapSystemMetrics)) is MapSystemMetrics metrics)
                {
                    var liveNodes = await _registry.GetLiveNodesAsync(stoppingToken);
                    metrics.ReportCluster(liveNodes.Count, node.IsLeader);
                    metrics.ReportBackupAge(BackupAgeHours());
                    metrics.ReportRetiring(_cluster.Retiring);
                }
            }
            catch (Exception ex)
            {
                // Don't let a flaky Redis kill the agent — just retry on the next interval.
                _logger.LogWarning(ex, "Heartbeat failed; will retry.");
            }

            await Task.Delay(interval, stoppingToken);
        }
    }

    /// <summary>Hours since the newest backup file in a known backup directory (-1 if none found).</summary>
    private double BackupAgeHours()
    {
        // Any I/O error yields -1, the same as finding no backup.
        try
        {
            // A relative DataDirectory is resolved against the application's base directory, and
            // backups are looked for in a backups folder beside it.
            var baseDir = System.IO.Path.IsPathRooted(_core.DataDirectory)
                ? _core.DataDirectory
                : System.IO.Path.Combine(AppContext.BaseDirectory, _core.DataDirectory);
            // Directories are tried in order, and the first one holding a mapsystem-* file wins.
            // For example, a newest file written 90 minutes ago reports 1.5.
            foreach (var dir in new[] { "/var/backups/mapsystem", System.IO.Path.Combine(baseDir, "..", "backups") })
            {
                if (!System.IO.Directory.Exists(dir)) continue;
                var newest = new System.IO.DirectoryInfo(dir).EnumerateFiles("mapsystem-*")
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (newest is not null)
                    return Math.Round((DateTimeOffset.UtcNow - newest.LastWriteTimeUtc).TotalHours, 2);
            }
        }
        catch { }
        return -1;
    }

    /// <summary>
    /// True when this node holds a valid cluster-membership token (or the cluster has join disabled).
    /// A node without / with a revoked / with a re-issued token stops registering instead of coming online.
    /// </summary>
    private async Task<bool> IsAuthorizedAsync(CancellationToken ct)
    {
        // Removal in configuration takes precedence over any token check, and its critical log is
        // written only once per process.
        if (_services.GetService(typeof(PeerDirectory)) is PeerDirectory dir && dir.SelfRemoved)
        {
            if (!_removedLogged)
            {
                _logger.LogCritical("Node {NodeId} is marked as REMOVED FROM THE CLUSTER in configuration; no heartbeats are sent. "
                    + "Remove it from Cluster:RemovedNodes to undo.", _core.NodeId);
                _removedLogged = true;
            }
            return false;
        }

        // With the authority disabled or no token required, every node counts as authorized.
        if (!_authority.Enabled || !_cluster.RequireNodeToken) return true;

        var token = _identity.Token;
        // A blank token is refused without calling ValidateAsync.
        bool authorized = !string.IsNullOrWhiteSpace(token) && await _authority.ValidateAsync(_core.NodeId, token, ct);

        if (authorized)
        {
            // Leaving a denial streak logs once, clears the reported problem and re-arms the
            // denial log.
            if (_deniedLogged)
            {
                _logger.LogInformation("Node {NodeId} is authorized again; heartbeats resumed.", _core.NodeId);
                _deniedLogged = false;
                _identity.AuthorizationProblem = null;
            }
            return true;
        }

        // Only a null token is reported as a missing credential; every other refusal is reported
        // as rejected.
        _identity.AuthorizationProblem = token is null
            ? "no cluster credential"
            : "the cluster credential was rejected (revoked or re-issued)";
        // The problem text is set on every refused tick, but the error is logged only once per
        // streak.
        if (!_deniedLogged)
        {
            _logger.LogError("Node {NodeId} is NOT registering: {Reason}.", _core.NodeId, _identity.AuthorizationProblem);
            _deniedLogged = true;
        }
        return false;
    }

    private static NodeCapabilities Probe(OrchestratorOptions options)
    {
        // The total comes from the GC's memory info as of its last collection.
        long totalMem = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // With the fixed ssd class, PlacementEngine.Score weighs cores by 2. For example, 8 cores
        // and 16e9 bytes give 16 + 16 = 32 before load is subtracted.
        return new NodeCapabilities
        {
            CpuCores = Environment.ProcessorCount,
            TotalMemoryBytes = totalMem,
            DiskClass = "ssd",
            Labels = options.Labels,
        };
    }
}
