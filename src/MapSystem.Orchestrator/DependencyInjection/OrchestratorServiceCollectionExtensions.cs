/*
 * Wires the orchestrator into the dependency injection container, choosing one of three backends
 * from raw configuration: mesh (Redis plus Mode=Mesh), shared Redis, or local implementations.
 * Each concrete singleton is forwarded to its interface and to its hosted-service registration, so
 * one instance fills both roles. The background services are added last.
 */
using System;
using System.IO;
using MapSystem.Core.Catalog;
using MapSystem.Core.Configuration;
using MapSystem.Orchestrator.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
namespace MapSystem.Orchestrator.DependencyInjection;
public static class OrchestratorServiceCollectionExtensions
{
    public static IServiceCollection AddMapSystemOrchestrator(
        this IServiceCollection services, IConfiguration config)
    {
        services.Configure<OrchestratorOptions>(config.GetSection(OrchestratorOptions.SectionName));
        services.Configure<ClusterOptions>(config.GetSection(ClusterOptions.SectionName));
        // A relative data directory is anchored at the application base directory, so "data"
        // becomes BaseDirectory/data. A rooted path is used unchanged.
        services.AddSingleton<ClusterIdentity>(sp =>
        {
            var core = sp.GetRequiredService<IOptions<MapSystemCoreOptions>>().Value;
            var dir = Path.IsPathRooted(core.DataDirectory)
                ? core.DataDirectory : Path.Combine(AppContext.BaseDirectory, core.DataDirectory);
            return new ClusterIdentity(dir,
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()
                  .CreateLogger<ClusterIdentity>());
        });
        // The backend is chosen from raw configuration because the choice must be known while
        // services are registered, before any options can be resolved.
        var redis = config.GetSection(MapSystemCoreOptions.SectionName)["Redis"];
        var mesh = string.Equals(config.GetSection(ClusterOptions.SectionName)["Mode"],
            "Mesh", StringComparison.OrdinalIgnoreCase);
        // Mode=Mesh without a Redis value falls through to the local branch. In this branch the
        // Redis types are registered only under their concrete types, so every interface resolves
        // to a Mesh type.
        if (!string.IsNullOrWhiteSpace(redis) && mesh)
        {
            services.AddSingleton<RedisCatalogCache>();
            services.AddSingleton<RedisClusterAuthority>();
            services.AddSingleton<RedisNodeRegistry>();
            services.AddSingleton<RedisRoutingStore>();
            services.AddSingleton<RedisPlacementStore>();
            services.AddSingleton<LeaseBook>();
            services.AddSingleton<IMeshReceiver, MeshReceiver>();
            services.AddSingleton<ICatalogCache, MeshCatalogCache>();
            services.AddSingleton<IClusterAuthority, MeshClusterAuthority>();
            services.AddSingleton<INodeRegistry, MeshNodeRegistry>();
            services.AddSingleton<IRoutingStore, MeshRoutingStore>();
            services.AddSingleton<IPlacementStore, MeshPlacementStore>();
        }
        else if (!string.IsNullOrWhiteSpace(redis))
        {
            services.AddSingleton<IClusterAuthority, RedisClusterAuthority>();
            services.AddSingleton<INodeRegistry, RedisNodeRegistry>();
            services.AddSingleton<IRoutingStore, RedisRoutingStore>();
            services.AddSingleton<IPlacementStore, RedisPlacementStore>();
        }
        else
        {
            services.AddSingleton<IClusterAuthority, NullClusterAuthority>();
            services.AddSingleton<INodeRegistry, LocalNodeRegistry>();
            services.AddSingleton<IRoutingStore, LocalRoutingStore>();
            services.AddSingleton<IPlacementStore, LocalPlacementStore>();
        }
        // The peer components are registered in both Redis modes but never in local mode.
        if (!string.IsNullOrWhiteSpace(redis))
        {
            services.AddSingleton<PeerDirectory>();
            services.AddSingleton<PeerClient>();
        }
        services.AddSingleton<PlacementEngine>();
        // Forwarding through the factory keeps a single PlacementEngine for both the concrete and
        // the interface lookups.
        services.AddSingleton<IPlacementEngine>(sp => sp.GetRequiredService<PlacementEngine>());
        if (mesh && !string.IsNullOrWhiteSpace(redis))
        {
            // Registered once and then forwarded, so the hosted loop and the IsLeader flag that
            // callers read are the same instance. AddHostedService<QuorumLeaderElection>() on its
            // own would build a second instance.
            services.AddSingleton<QuorumLeaderElection>();
            services.AddSingleton<ILeaderElection>(sp => sp.GetRequiredService<QuorumLeaderElection>());
            services.AddHostedService(sp => sp.GetRequiredService<QuorumLeaderElection>());
        }
        else
        {
            // This election service is used in shared Redis mode and in local mode alike.
            services.AddSingleton<LeaderElectionService>();
            services.AddSingleton<ILeaderElection>(sp => sp.GetRequiredService<LeaderElectionService>());
            services.AddHostedService(sp => sp.GetRequiredService<LeaderElectionService>());
        }
        // The generic host starts hosted services in registration order, so leader election starts
        // before these three.
        services.AddHostedService<ClusterIdentityService>();
        services.AddHostedService<NodeAgent>();
        services.AddSingleton<ControlPlaneService>();
        services.AddHostedService(sp => sp.GetRequiredService<ControlPlaneService>());
        return services;
    }
}
