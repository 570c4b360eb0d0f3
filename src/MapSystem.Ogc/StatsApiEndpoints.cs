/*
 * Returns a single JSON snapshot for the admin dashboard. It combines the governor's CPU and
 * memory usage and over-budget flag, the catalog's version, and the per-layer tile statistics.
 */
using MapSystem.Core.Runtime;
using MapSystem.Tiles.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

/// <summary>Serving stats for the admin dashboard: resource usage, catalog version and per-layer tile stats.</summary>
public static class StatsApiEndpoints
{
    public static IEndpointRouteBuilder MapMapSystemStatsApi(this IEndpointRouteBuilder app)
    {
        // CPU and memory are rounded to one decimal place, and the layer statistics come from a
        // fresh Snapshot call on each request.
        app.MapGroup("/api").DisableAntiforgery()
            .MapGet("/stats/tiles", (TileStats stats, ResourceGovernor governor, Core.Catalog.ICatalog catalog) =>
                Results.Json(new
                {
                    resources = new
                    {
                        cpuPercent = Math.Round(governor.CpuPercent, 1),
                        memoryPercent = Math.Round(governor.MemoryPercent, 1),
                        overBudget = governor.IsOverBudget,
                    },
                    catalogVersion = catalog.Version,
                    layers = stats.Snapshot(),
                }));

        return app;
    }
}
