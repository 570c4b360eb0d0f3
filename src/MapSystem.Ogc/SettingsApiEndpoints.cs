/*
 * Serves the global resource budgets over HTTP. A GET returns the stored CPU, memory and GPU
 * limits next to live usage read from the resource governor and GPU monitor. A PUT checks the
 * limits, then writes a complete new settings object through the settings service, carrying over
 * fields it does not edit. The PUT then returns the settings the service holds afterwards.
 */
using System.Text.Json;
using MapSystem.Core.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

/// <summary>
/// Global system settings: resource budgets, read together with the live usage reported by
/// the governor and GPU monitor.
/// </summary>
public static class SettingsApiEndpoints
{
    public static IEndpointRouteBuilder MapMapSystemSettingsApi(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("/api").DisableAntiforgery();

        // Live readings are rounded to one decimal place, while the budgets are returned exactly
        // as stored.
        api.MapGet("/settings/resources", (ISystemSettingsService settings, ResourceGovernor governor, GpuMonitor gpu) =>
        {
            var s = settings.Current;
            return Results.Json(new
            {
                maxCpuPercent = s.MaxCpuPercent,
                maxMemoryPercent = s.MaxMemoryPercent,
                maxGpuPercent = s.MaxGpuPercent,
                currentCpuPercent = Math.Round(governor.CpuPercent, 1),
                currentMemoryPercent = Math.Round(governor.MemoryPercent, 1),
                gpuAvailable = gpu.IsAvailable,
                currentGpuPercent = Math.Round(gpu.UtilizationPercent, 1),
                gpuMemoryPercent = Math.Round(gpu.MemoryPercent, 1),
                overBudget = governor.IsOverBudget,
            });
        });

        api.MapPut("/settings/resources", async (ISystemSettingsService settings, ResourceSettingsDto dto, CancellationToken ct) =>
        {
            // The `< 10 or > 100` patterns reject values such as 5 or 120, but accept the bounds
            // 10 and 100 themselves.
            if (dto.MaxCpuPercent is < 10 or > 100 || dto.MaxMemoryPercent is < 10 or > 100)
                return Results.BadRequest("Limits must be between 10 and 100 percent.");

            await settings.UpdateAsync(
                new SystemSettings
                {
                    MaxCpuPercent = dto.MaxCpuPercent,
                    MaxMemoryPercent = dto.MaxMemoryPercent,
                    MaxGpuPercent = dto.MaxGpuPercent,
                    // Preserve the existing basemap.
                    Basemap = settings.Current.Basemap,
                },
                ct);

            // The PUT reads back from the service rather than echoing the request, so the response
            // shows whatever state the update left.
            return Results.Json(settings.Current);
        });

        return app;
    }

    /// <summary>
    /// A body that leaves out the GPU limit binds it as 80.
    /// </summary>
    public sealed record ResourceSettingsDto(int MaxCpuPercent, int MaxMemoryPercent, int MaxGpuPercent = 80);
}
