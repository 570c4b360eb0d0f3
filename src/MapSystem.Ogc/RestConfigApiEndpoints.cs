/*
 * Registers minimal-API HTTP endpoints under /api that expose the catalog's workspaces, layers,
 * data stores, styles and layer groups as JSON, plus delete, create and reload operations. Read
 * routes look up the workspace through ICatalog and return 404 when the workspace or the item is
 * absent. Write routes check that the target exists, then gate on WorkspaceAccess.RequireManage,
 * and only then call ICatalogWriter. Private projection helpers shape domain objects so list and
 * single-item routes return the same fields, and uptime figures share one captured process start
 * time.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;

namespace MapSystem.Ogc;

public static class RestConfigApiEndpoints
{
    /// <summary>
    /// Reported as productVersion; separate from catalog.Version, which is reported as
    /// configVersion.
    /// </summary>
    private const string ProductVersion = "1.0";

    /// <summary>
    /// Returns the same builder so registration calls can chain; every route below sits under the
    /// /api group.
    /// </summary>
    public static IEndpointRouteBuilder MapMapSystemRestConfigApi(this IEndpointRouteBuilder app)
    {
        // Antiforgery validation is turned off for every endpoint in the group, including the POST
        // and DELETE routes.
        var api = app.MapGroup("/api").DisableAntiforgery();

        // Layer and style counts sum over all workspaces, so workspaces holding 3 and 5 layers
        // report layerCount 8; uptimeSeconds truncates fractional seconds through the long cast.
        api.MapGet("/about/version", (ICatalog catalog) => Results.Json(new
        {
            product = "MapSystem",
            productVersion = ProductVersion,
            framework = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            configVersion = catalog.Version,
            workspaceCount = catalog.Workspaces.Count,
            layerCount = catalog.Workspaces.Sum(w => w.Layers.Count),
            styleCount = catalog.Workspaces.Sum(w => w.Styles.Count),
            uptimeSeconds = (long)(DateTimeOffset.UtcNow - ProcessStart).TotalSeconds
        }));

        // The status value is a constant; reaching this handler is the only liveness signal it
        // gives.
        api.MapGet("/about/status", (ICatalog catalog) => Results.Json(new
        {
            status = "running",
            configVersion = catalog.Version,
            startedUtc = ProcessStart,
            uptimeSeconds = (long)(DateTimeOffset.UtcNow - ProcessStart).TotalSeconds,
            serverTimeUtc = DateTimeOffset.UtcNow
        }));

        api.MapGet("/layers", (ICatalog catalog) =>
        {
            // Flattens every workspace's layers into one list with a composite id, so workspace
            // "base" and layer "roads" give "base:roads"; enum values are sent as their ToString
            // names.
            var layers = catalog.Workspaces.SelectMany(w => w.Layers.Select(l => new
            {
                id = $"{w.Id}:{l.Id}",
                workspace = w.Id,
                layer = l.Id,
                title = l.Title,
                kind = l.Kind.ToString(),
                status = l.Status.ToString(),
                protocols = l.Protocols.ToString(),
                dataStoreId = l.DataStoreId,
                defaultStyleId = l.DefaultStyleId
            }));
            return Results.Json(layers);
        });

        api.MapGet("/workspaces/{ws}/datastores", (ICatalog catalog, string ws) =>
        {
            var w = catalog.GetWorkspace(ws);
            // StoreDto is passed as a method group, so each store is shaped the same way as in the
            // single-store route.
            return w is null ? Results.NotFound() : Results.Json(w.DataStores.Select(StoreDto));
        });

        api.MapGet("/workspaces/{ws}/datastores/{id}", (ICatalog catalog, string ws, string id) =>
        {
            // The null-conditional chain makes a missing workspace and a missing store both return
            // an empty 404.
            var store = catalog.GetWorkspace(ws)?.FindDataStore(id);
            return store is null ? Results.NotFound() : Results.Json(StoreDto(store));
        });

        api.MapGet("/workspaces/{ws}/layers", (ICatalog catalog, string ws) =>
        {
            var w = catalog.GetWorkspace(ws);
            // This workspace-scoped list leaves out the workspace and composite id that the global
            // /layers list includes.
            return w is null ? Results.NotFound() : Results.Json(w.Layers.Select(l => new
            {
                l.Id, l.DataStoreId, l.Title, kind = l.Kind.ToString(), status = l.Status.ToString(),
                protocols = l.Protocols.ToString(), defaultStyleId = l.DefaultStyleId
            }));
        });

        api.MapGet("/workspaces/{ws}/layers/{id}", (ICatalog catalog, string ws, string id) =>
        {
            var layer = catalog.GetWorkspace(ws)?.FindLayer(id);
            // Serializes the whole layer object rather than a projection, so the response shape
            // follows the domain type.
            return layer is null ? Results.NotFound() : Results.Json(layer);
        });

        api.MapGet("/workspaces/{ws}/styles", (ICatalog catalog, string ws) =>
        {
            var w = catalog.GetWorkspace(ws);
            // Summaries carry only hasSld; the SLD text itself is served by the /sld route.
            return w is null ? Results.NotFound() : Results.Json(w.Styles.Select(StyleSummary));
        });

        api.MapGet("/workspaces/{ws}/styles/{id}", (ICatalog catalog, string ws, string id) =>
        {
            var style = catalog.GetWorkspace(ws)?.FindStyle(id);
            return style is null ? Results.NotFound() : Results.Json(StyleSummary(style));
        });

        api.MapGet("/workspaces/{ws}/styles/{id}/sld", (ICatalog catalog, string ws, string id) =>
        {
            var style = catalog.GetWorkspace(ws)?.FindStyle(id);
            if (style is null) return Results.NotFound();
            // Whitespace-only SLD counts as absent, matching hasSld; the error body tells this
            // case apart from a missing style, which returns an empty 404.
            return string.IsNullOrWhiteSpace(style.Sld)
                ? Results.NotFound(new { error = "This style has no SLD representation." })
                : Results.Content(style.Sld!, "application/vnd.ogc.sld+xml");
        });

        api.MapDelete("/workspaces/{ws}/styles/{id}",
            async (HttpContext ctx, ICatalog catalog, ICatalogWriter writer, string ws, string id, CancellationToken ct) =>
            {
                // Existence is checked before permissions, so an unknown style yields 404 whatever
                // the caller's rights.
                if (catalog.GetWorkspace(ws)?.FindStyle(id) is null) return Results.NotFound();
                // Any non-null result from the access check becomes the response and the delete is
                // skipped.
                var denied = WorkspaceAccess.RequireManage(ctx, catalog, ws);
                if (denied is not null) return denied;
                await writer.DeleteStyleAsync(ws, id, ct);
                return Results.NoContent();
            });

        api.MapGet("/workspaces/{ws}/layergroups", (ICatalog catalog, string ws) =>
        {
            var w = catalog.GetWorkspace(ws);
            return w is null ? Results.NotFound() : Results.Json(w.LayerGroups.Select(GroupDto));
        });

        api.MapGet("/workspaces/{ws}/layergroups/{id}", (ICatalog catalog, string ws, string id) =>
        {
            var group = catalog.GetWorkspace(ws)?.FindLayerGroup(id);
            return group is null ? Results.NotFound() : Results.Json(GroupDto(group));
        });

        api.MapPost("/workspaces/{ws}/layergroups",
            async (HttpContext ctx, ICatalog catalog, ICatalogWriter writer, string ws, LayerGroupDto dto, CancellationToken ct) =>
            {
                var w = catalog.GetWorkspace(ws);
                // Unlike the other routes, this 404 carries a message naming the workspace.
                if (w is null) return Results.NotFound($"Workspace '{ws}' not found.");
                var denied = WorkspaceAccess.RequireManage(ctx, catalog, ws);
                if (denied is not null) return denied;
                if (string.IsNullOrWhiteSpace(dto.Id)) return Results.BadRequest("Group id is required.");
                // Null LayerIds counts as an empty list; each id is looked up in this workspace
                // only, and all misses are reported together, e.g. ["roads","x"] with x absent
                // gives "Unknown layer(s): x".
                var unknown = (dto.LayerIds ?? new List<string>()).Where(lid => w.FindLayer(lid) is null).ToList();
                if (unknown.Count > 0)
                    return Results.BadRequest("Unknown layer(s): " + string.Join(", ", unknown));

                // Null Title or Abstract becomes an empty LocalizedText; a null, zero or negative
                // Srid falls back to 4326, so 3857 is kept and 0 becomes 4326.
                var group = new LayerGroup
                {
                    Id = dto.Id,
                    Title = dto.Title is not null ? new LocalizedText(dto.Title) : new(),
                    Abstract = dto.Abstract is not null ? new LocalizedText(dto.Abstract) : new(),
                    LayerIds = dto.LayerIds ?? new(),
                    Srid = dto.Srid is > 0 ? dto.Srid.Value : 4326,
                    UpdatedUtc = DateTimeOffset.UtcNow
                };
                await writer.UpsertLayerGroupAsync(ws, group, ct);
                // The response is built from the local object, not read back from the catalog
                // after the write.
                return Results.Json(GroupDto(group));
            });

        api.MapDelete("/workspaces/{ws}/layergroups/{id}",
            async (HttpContext ctx, ICatalog catalog, ICatalogWriter writer, string ws, string id, CancellationToken ct) =>
            {
                // Same order as style deletion: 404 for a missing group comes before the access
                // check.
                if (catalog.GetWorkspace(ws)?.FindLayerGroup(id) is null) return Results.NotFound();
                var denied = WorkspaceAccess.RequireManage(ctx, catalog, ws);
                if (denied is not null) return denied;
                await writer.DeleteLayerGroupAsync(ws, id, ct);
                return Results.NoContent();
            });

        api.MapPost("/reload", async (HttpContext ctx, ICatalogWriter writer, CancellationToken ct) =>
        {
            // Reload is gated only by the Admin role, not by the per-workspace check the other
            // write routes use.
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();
            await writer.ReloadAsync(ct);
            return Results.Json(new { reloaded = true });
        });

        return app;
    }

    /// <summary>
    /// Reports only whether a connection string is set, never its value.
    /// </summary>
    private static object StoreDto(DataStoreConfig s) => new
    {
        id = s.Id,
        kind = s.Kind.ToString(),
        title = s.Title,
        hasConnectionString = !string.IsNullOrEmpty(s.ConnectionString),
        lastTestedUtc = s.LastTestedUtc
    };

    /// <summary>
    /// hasDefinition is true when either Definition or LegacyStyleJson holds non-whitespace text.
    /// </summary>
    private static object StyleSummary(StyleConfig s) => new
    {
        id = s.Id,
        title = s.Title,
        isInspireDefault = s.IsInspireDefault,
        hasSld = !string.IsNullOrWhiteSpace(s.Sld),
        hasDefinition = !string.IsNullOrWhiteSpace(s.Definition) || !string.IsNullOrWhiteSpace(s.LegacyStyleJson)
    };

    /// <summary>
    /// The @ prefix lets the keyword abstract serve as the JSON property name.
    /// </summary>
    private static object GroupDto(LayerGroup g) => new
    {
        id = g.Id,
        title = g.Title,
        @abstract = g.Abstract,
        layerIds = g.LayerIds,
        srid = g.Srid,
        status = g.Status.ToString(),
        updatedUtc = g.UpdatedUtc
    };

    /// <summary>
    /// POST body for layer groups; Title and Abstract dictionaries are handed to the LocalizedText
    /// constructor, and Srid is optional.
    /// </summary>
    public sealed record LayerGroupDto(
        string Id,
        Dictionary<string, string>? Title,
        Dictionary<string, string>? Abstract,
        List<string>? LayerIds,
        int? Srid);

    /// <summary>
    /// If the process start time cannot be read, the current time is used instead, so uptime then
    /// counts from when this is first evaluated.
    /// </summary>
    private static DateTimeOffset TryGetStart()
    {
        try { return System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime(); }
        catch { return DateTimeOffset.UtcNow; }
    }

    /// <summary>
    /// Evaluated once for the type; every uptime and startedUtc value measures from it.
    /// </summary>
    private static readonly DateTimeOffset ProcessStart = TryGetStart();
}
