/*
 * Exposes catalog layers as OGC API Records. The list route gathers discoverable layers from every
 * workspace, narrows them to the request scope and an optional text query, and maps each one
 * through ToRecord. The single-record route resolves one scoped id through the catalog and reuses
 * ToRecord, so both routes return the same record shape.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;

namespace MapSystem.Ogc.Ows;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;

/// <summary>
/// OGC API - Records: every discoverable layer is exposed as a
/// Record — a Feature whose id is the namespaced collection id, with
/// links pointing at its collection and at the record itself.
/// </summary>
public static class RecordsEndpoints
{
    public static IEndpointRouteBuilder MapOgcRecords(this IEndpointRouteBuilder app, string basePath = "/ogc")
    {
        var g = app.MapGroup(basePath);

        g.MapGet("/records", (HttpContext ctx, ICatalog catalog, string? q) =>
        {
            // The raw Accept-Language header is passed on as the language for title and abstract
            // resolution.
            var lang = ctx.Request.Headers.AcceptLanguage.ToString();
            var scope = OgcShared.Scope(ctx);
            // A null scope means that records from every workspace are listed.
            var all = AllRecords(catalog).Where(r => scope is null || r.Workspace.Id == scope);
            var records = all.Where(r => Matches(r, q, lang)).Select(r => ToRecord(ctx, basePath, r, lang));
            // The record sequence is lazy and is enumerated when the response is serialised.
            return Results.Json(new { type = "FeatureCollection", features = records });
        });

        g.MapGet("/records/{recordId}", (HttpContext ctx, ICatalog catalog, string recordId) =>
        {
            var scoped = OgcShared.ResolveScopedLayer(recordId, OgcShared.Scope(ctx));
            // The record is looked up with ResolveLayer, not through the AllRecords
            // discoverability filter.
            var r = scoped is null ? null : catalog.ResolveLayer(scoped.Value.WorkspaceId, scoped.Value.LayerId);
            if (r is null) return Results.NotFound();
            var lang = ctx.Request.Headers.AcceptLanguage.ToString();
            return Results.Json(ToRecord(ctx, basePath, r, lang));
        });

        return app;
    }

    /// <summary>
    /// Layers whose data store cannot be found yield null and are then removed, so every returned
    /// ResolvedLayer has a store.
    /// </summary>
    private static IEnumerable<ResolvedLayer> AllRecords(ICatalog catalog) =>
        catalog.Workspaces.SelectMany(w => w.Layers
            .Where(AdvancedOwsEndpoints.IsDiscoverable)
            .Select(l =>
            {
                var s = w.FindDataStore(l.DataStoreId);
                return s is null ? null! : new ResolvedLayer(w, l, s);
            })
            .Where(r => r is not null));

    private static bool Matches(ResolvedLayer r, string? q, string lang)
    {
        // A null or blank query matches every record.
        if (string.IsNullOrWhiteSpace(q)) return true;
        var title = r.Layer.Title.Resolve(lang, r.Workspace.DefaultLanguage);
        var @abstract = r.Layer.Abstract.Resolve(lang, r.Workspace.DefaultLanguage);
        // Case-insensitive substring match on the id, title or abstract. For example, q "road"
        // matches id "Roads".
        return r.Layer.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
            || title.Contains(q, StringComparison.OrdinalIgnoreCase)
            || @abstract.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Links are absolute and built from the request scheme and host. The language field reports
    /// the workspace default, not the requested language.
    /// </summary>
    private static object ToRecord(HttpContext ctx, string basePath, ResolvedLayer r, string lang)
    {
        var collectionId = OgcShared.CollectionId(r.Workspace.Id, r.Layer.Id);
        // A layer without an extent reports the world bounding box.
        var extent = r.Layer.Extent ?? BoundingBox.World;
        return new
        {
            id = collectionId,
            type = "Feature",
            geometry = (object?)null,
            properties = new
            {
                type = "dataset",
                title = r.Layer.Title.Resolve(lang, r.Workspace.DefaultLanguage),
                description = r.Layer.Abstract.Resolve(lang, r.Workspace.DefaultLanguage),
                language = r.Workspace.DefaultLanguage,
                updated = r.Layer.UpdatedUtc,
                bbox = new[] { extent.MinX, extent.MinY, extent.MaxX, extent.MaxY },
                themes = new[] { "MVT", "GeoJSON" },
            },
            links = new[]
            {
                new { href = $"{ctx.Request.Scheme}://{ctx.Request.Host}{basePath}/collections/{collectionId}", rel = "collection", type = "application/json" },
                new { href = $"{ctx.Request.Scheme}://{ctx.Request.Host}{basePath}/records/{collectionId}", rel = "self", type = "application/json" },
            },
        };
    }
}
