/*
 * Registers GET {basePath}/styles/{styleId}, which resolves a workspace-scoped style id and
 * returns the style either as SLD or as style JSON produced by IStyleService.
 */
using MapSystem.Core.Catalog;

namespace MapSystem.Ogc.Ows;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using MapSystem.Styles;

public static class OgcStyleEndpoints
{
    public static IEndpointRouteBuilder MapOgcStyles(this IEndpointRouteBuilder app, string basePath = "/ogc")
    {
        app.MapGet(basePath + "/styles/{styleId}", (HttpContext ctx, ICatalog catalog, IStyleService styles, string styleId, string? f) =>
        {
            var scoped = OgcShared.ResolveScopedLayer(styleId, OgcShared.Scope(ctx));
            // A null result means the id could not be split into a workspace and a style under the
            // current scope.
            if (scoped is null) return Results.BadRequest("styleId must be 'workspace:style'.");
            var (workspaceId, id) = scoped.Value;
            var ws = catalog.GetWorkspace(workspaceId);
            var style = ws?.FindStyle(id);
            // Returns 404 when either the workspace or the style within it is unknown.
            if (ws is null || style is null) return Results.NotFound();
            // SLD is chosen when f=sld, or when the Accept header contains "xml" anywhere.
            // Otherwise JSON is returned.
            if (string.Equals(f, "sld", StringComparison.OrdinalIgnoreCase) ||
                ctx.Request.Headers.Accept.ToString().Contains("xml", StringComparison.OrdinalIgnoreCase))
                return Results.Content(styles.GetSld(style), "application/vnd.ogc.sld+xml");
            return Results.Content(styles.GetStyleJson(style, style.Id, style.Id), "application/json");
        });
        return app;
    }
}
