/*
 * Exposes the registered geoprocesses as OGC API – Processes JSON routes under a configurable base
 * path: a listing, a per-process description and a synchronous POST execution. Every route looks
 * processes up through the shared ProcessRegistry, and the two per-process routes return 404 for
 * an unknown id.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc.Processes;

/// <summary>
/// OGC API – Processes (Part 1: core) endpoints.
/// </summary>
public static class ProcessesEndpoints
{
    public static IEndpointRouteBuilder MapOgcProcesses(this IEndpointRouteBuilder app, string basePath = "/ogc")
    {
        // Antiforgery is disabled on the group so that the JSON POST to the execution route is
        // accepted without an antiforgery token.
        IEndpointRouteBuilder group = app.MapGroup(basePath).DisableAntiforgery();

        // Each self link is basePath plus the raw process id, e.g. /ogc/processes/buffer with the
        // default base.
        group.MapGet("/processes", (ProcessRegistry registry) =>
            Results.Json(new
            {
                processes = registry.All.Select(p => new
                {
                    id = p.Id,
                    title = p.Title,
                    description = p.Description,
                    links = new[] { new { href = basePath + "/processes/" + p.Id, rel = "self", type = "application/json" } }
                })
            }));

        group.MapGet("/processes/{processId}", (ProcessRegistry registry, string processId) =>
        {
            IGeoProcess? p = registry.Find(processId);
            if (p is null)
            {
                return Results.NotFound();
            }
            // Inputs become a map keyed by input name, with minOccurs 1 for required inputs and 0
            // otherwise; every process advertises the same single GeoJSON result output.
            return Results.Json(new
            {
                id = p.Id,
                title = p.Title,
                description = p.Description,
                inputs = p.Inputs.ToDictionary(i => i.Name, i => (object)new { title = i.Name, schema = new { type = i.Type }, minOccurs = i.Required ? 1 : 0 }),
                outputs = new { result = new { title = "Result", schema = new { type = "geometry (GeoJSON)" } } }
            });
        });

        group.MapPost("/processes/{processId}/execution", async (ProcessRegistry registry,
            string processId, JsonObject body, CancellationToken ct) =>
        {
            IGeoProcess? p = registry.Find(processId);
            if (p is null)
            {
                return Results.NotFound();
            }
            // A body with no inputs member, or whose inputs is not a JSON object, runs the process
            // with an empty input object.
            JsonObject inputs = body["inputs"] as JsonObject ?? new JsonObject();
            try
            {
                JsonNode result = await p.ExecuteAsync(inputs, ct);
                return Results.Content(result.ToJsonString(), "application/json");
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException becomes a 400 carrying its message; any other exception
                // from ExecuteAsync propagates out of the handler.
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        return app;
    }
}
