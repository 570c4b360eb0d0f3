/*
 * Registers the rendering services on an IServiceCollection: render options bound from
 * configuration and checked at host start, an overview blob store chosen by whether a Redis
 * setting is present, an in-memory render cache, a GPU surface provider picked from the bound
 * options, and the renderer classes. Every registration is a singleton, so each service is one
 * shared instance per container.
 */
using MapSystem.Core.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace MapSystem.Rendering.DependencyInjection;

public static class RenderingServiceCollectionExtensions
{
    /// <summary>Renderer DI: validated render options, overview blob store, render cache, GPU surface provider, renderer singletons.</summary>
    public static IServiceCollection AddMapSystemRendering(this IServiceCollection services, IConfiguration config)
    {
        // Each Validate rejects the bound options with its message, and ValidateOnStart runs these
        // checks when the host starts. A MetaTileSize of 0 or 17 therefore stops startup.
        services.AddOptions<RenderOptions>().Bind(config.GetSection(RenderOptions.SectionName))
            .Validate(o => o.MetaTileSize is >= 1 and <= 16, "MapSystem:Render:MetaTileSize must be within [1, 16].")
            .Validate(o => o.MetaTileSizeHighZoom is >= 1 and <= 16, "MapSystem:Render:MetaTileSizeHighZoom must be within [1, 16].")
            .Validate(o => o.OverviewMinZoom <= o.OverviewMaxZoom, "MapSystem:Render: OverviewMinZoom must be <= OverviewMaxZoom.")
            .Validate(o => o.TilePngQuality is >= 0 and <= 100, "MapSystem:Render:TilePngQuality must be within [0, 100].")
            .ValidateOnStart();
        // Shared overview cache (point-overview images): consistent with the caller's MapSystem:Redis config.
        if (!string.IsNullOrWhiteSpace(config.GetSection(MapSystemCoreOptions.SectionName)["Redis"]))
            services.AddSingleton<IOverviewBlobStore>(sp => new RedisOverviewBlobStore(
                sp.GetRequiredService<IConnectionMultiplexer>(), sp.GetRequiredService<IOptions<MapSystemCoreOptions>>()));
        else
            services.AddSingleton<IOverviewBlobStore, FileOverviewBlobStore>();
        // This instance is built once here, outside any factory, with the argument 2000, and every
        // resolution returns it.
        services.AddSingleton<IRenderCache>(new InMemoryRenderCache(2000));
        // The provider is chosen on first resolution from the validated RenderOptions. The EGL
        // provider's logger comes from GetService, so it is null when no logging is registered.
        services.AddSingleton<IGpuSurfaceProvider>(sp =>
            sp.GetRequiredService<IOptions<RenderOptions>>().Value.GpuDisabled
                ? new CpuGpuSurfaceProvider()
                : new EglGpuSurfaceProvider(sp.GetService<ILogger<EglGpuSurfaceProvider>>()));
        services.AddSingleton<IMapRenderer, SkiaMapRenderer>();
        services.AddSingleton<MetaTileRenderer>();
        services.AddSingleton<PointOverviewManager>();
        return services;
    }
}
