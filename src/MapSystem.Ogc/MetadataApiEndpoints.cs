/*
 * Registers HTTP endpoints under /api for reading, replacing, publishing and exporting a layer's
 * metadata. Each handler first resolves the layer through the catalog by workspace and layer id,
 * and returns 404 when it is not found. The two write handlers change the resolved layer object in
 * place and then persist it through the catalog writer. The export handler renders the resolved
 * layer as ISO 19139 XML, using a base URL taken from the incoming request.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Ogc.Metadata;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

public static class MetadataApiEndpoints
{
    public static IEndpointRouteBuilder MapMapSystemMetadataApi(this IEndpointRouteBuilder app)
    {
        // Antiforgery validation is turned off for every route in this group, so these JSON PUT
        // and POST calls are not rejected for lacking a token.
        var api = app.MapGroup("/api").DisableAntiforgery();

        // ── Layer metadata management ──
        api.MapGet("/workspaces/{ws}/layers/{layerId}/metadata", (ICatalog catalog, string ws, string layerId) =>
        {
            var resolved = catalog.ResolveLayer(ws, layerId);
            if (resolved is null) return Results.NotFound();
            // A layer without metadata yields an empty default config rather than a JSON null.
            return Results.Json(resolved.Layer.Metadata ?? new MetadataConfig());
        });

        api.MapPut("/workspaces/{ws}/layers/{layerId}/metadata", async (
            ICatalog catalog, ICatalogWriter writer, string ws, string layerId, MetadataConfig metadata, CancellationToken ct) =>
        {
            var resolved = catalog.ResolveLayer(ws, layerId);
            if (resolved is null) return Results.NotFound();

            // The request body replaces the whole metadata object, so fields the client omits are
            // not kept from the old value.
            resolved.Layer.Metadata = metadata;
            resolved.Layer.UpdatedUtc = DateTimeOffset.UtcNow;
            await writer.UpsertLayerAsync(ws, resolved.Layer, ct);
            return Results.Json(metadata);
        });

        api.MapPost("/workspaces/{ws}/layers/{layerId}/metadata/publish", async (
            ICatalog catalog, ICatalogWriter writer, string ws, string layerId, bool? published, CancellationToken ct) =>
        {
            var resolved = catalog.ResolveLayer(ws, layerId);
            if (resolved is null) return Results.NotFound();

            resolved.Layer.Metadata ??= new MetadataConfig();
            // Without a published query value the call publishes, and published=false unpublishes.
            resolved.Layer.Metadata.Published = published ?? true;
            await writer.UpsertLayerAsync(ws, resolved.Layer, ct);
            return Results.Json(new { layerId, published = resolved.Layer.Metadata.Published });
        });

        api.MapGet("/workspaces/{ws}/layers/{layerId}/metadata/iso19139", (
            HttpContext ctx, ICatalog catalog, string ws, string layerId) =>
        {
            var resolved = catalog.ResolveLayer(ws, layerId);
            if (resolved is null) return Results.NotFound();

            // Only scheme and host are used, with no path base, so links follow whatever host the
            // client addressed.
            var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            var xml = Iso19139Writer.Write(resolved, baseUrl);
            return Results.Content(xml, "application/xml");
        });

        // Returning the builder lets callers chain further mappings.
        return app;
    }
}
