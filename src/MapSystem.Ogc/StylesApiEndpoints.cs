/*
 * Registers the HTTP endpoints for map styles: an icon image library, INSPIRE default style
 * seeding, workspace style upserts, conversion of SLD, YSLD and GL style payloads into MapStyle
 * JSON, layer-style assignment and MapLibre style output. Most handlers look up the workspace or
 * style in ICatalog, validate the request, then persist through ICatalogWriter. The three
 * conversion endpoints without a workspace only return JSON and store nothing. The import
 * endpoints serialize the parsed MapStyle into the style's Definition and clear LegacyStyleJson.
 */
using System.Text.Json;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Runtime;
using MapSystem.Styles;
using MapSystem.Styles.Gl;
using MapSystem.Styles.Inspire;
using MapSystem.Styles.Sld;
using MapSystem.Styles.Ysld;
using MapSystem.Core.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using YamlDotNet.Core;

namespace MapSystem.Ogc;

/// <summary>
/// Style domain endpoints: icon library, INSPIRE default seeding,
/// per-workspace style editing, SLD/YSLD/GL style import, layer-style
/// assignment and the MapLibre style JSON.
/// </summary>
public static class StylesApiEndpoints
{
    /// <summary>
    /// Serializer settings for MapStyle objects: camelCase property names, with null properties
    /// omitted. The preview responses and the Definition strings written by the import endpoints
    /// both use these settings, so both have the same JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions MapStyleJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Request body for the style upsert endpoint. A null member means the stored style keeps its
    /// current value. Definition is optional in the JSON because it defaults to null.
    /// </summary>
    public sealed record StyleDto(
        string Id,
        Dictionary<string, string>? Title,
        string? LegacyStyleJson,
        string? Sld,
        string? Definition = null);

    /// <summary>
    /// Returns the same builder so calls can be chained. Every route except the public icon fetch
    /// is mapped on the group, so those routes are prefixed with /api and do not require an
    /// antiforgery token.
    /// </summary>
    public static IEndpointRouteBuilder MapMapSystemStylesApi(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api").DisableAntiforgery();

        // -----------------------------------------------------------------
        // Style icon library (SVG/PNG/...) and INSPIRE default style seeding.

        group.MapPost("/style-icons", async (HttpContext ctx, StyleIconStore icons, CancellationToken ct) =>
        {
            // Only the first uploaded file is used; any further files in the form are ignored.
            var form = await ctx.Request.ReadFormAsync(ct);
            var file = form.Files.FirstOrDefault();
            if (file is null || file.Length == 0) return Results.BadRequest(UiText.T("Dosya yok.", "No file."));
            // The limit is 5 × 1024 × 1024 = 5,242,880 bytes. It is checked against the declared
            // length before anything is copied.
            if (file.Length > 5 * 1024 * 1024) return Results.BadRequest(UiText.T("İkon 5 MB'ı aşamaz.", "Icons cannot exceed 5 MB."));
            // Trust the MIME type first, the file extension second.
            if (StyleIconStore.ExtensionFor(file.ContentType) is null
                && StyleIconStore.ExtensionFor(GuessType(file.FileName)) is null)
                return Results.BadRequest(UiText.T("Desteklenen türler: PNG, SVG, JPG, GIF, WebP.", "Supported types: PNG, SVG, JPG, GIF, WebP."));
            // The whole file is buffered in memory, which the size check above keeps to 5 MB.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms, ct);
            // Uses the declared content type when the store recognises it, and otherwise the type
            // guessed from the file name. The earlier check ensures that guessed type is
            // recognised. For example, "logo.svg" sent with an unrecognised content type is stored
            // as image/svg+xml.
            var type = StyleIconStore.ExtensionFor(file.ContentType) is null ? GuessType(file.FileName) : file.ContentType;
            var id = await icons.SaveAsync(file.FileName, ms.ToArray(), type, ct);
            return Results.Json(new { id });
        });

        group.MapGet("/style-icons", (StyleIconStore icons) =>
            Results.Json(new { ids = icons.List() }));

        // Delete reports whether the icon existed, which gives 204 when it did and 404 when it did
        // not.
        group.MapDelete("/style-icons/{id}", (StyleIconStore icons, string id) =>
            icons.Delete(id) ? Results.NoContent() : Results.NotFound());

        // Public: icons are referenced from published styles; images aren't secrets.
        app.MapGet("/style-icons/{id}", (StyleIconStore icons, string id) =>
        {
            // Load returns null for an unknown id. Otherwise Item1 holds the bytes and Item2 the
            // content type sent with them.
            var blob = icons.Load(id);
            return blob is null ? Results.NotFound() : Results.Bytes(blob.Value.Item1, blob.Value.Item2);
        });

        group.MapGet("/inspire/themes", (InspireStyleLibrary lib) =>
            Results.Json(lib.Themes.Select(t => new { code = t.Code, name = t.Name, annex = t.Annex })));

        group.MapPost("/workspaces/{ws}/styles/inspire/{themeCode}",
            async (ICatalog catalog, ICatalogWriter writer, InspireStyleLibrary lib, string ws, string themeCode, CancellationToken ct) =>
            {
                // The workspace must exist before a default style is generated for it.
                if (catalog.GetWorkspace(ws) is null) return Results.NotFound($"Workspace '{ws}' not found.");
                try
                {
                    // Any ArgumentException thrown while building or saving the style, for example
                    // for a theme code the library rejects, becomes a 400 carrying its message.
                    var style = lib.CreateDefaultStyle(themeCode);
                    await writer.UpsertStyleAsync(ws, style, ct);
                    return Results.Json(new { styleId = style.Id, theme = themeCode });
                }
                catch (ArgumentException e) { return Results.BadRequest(e.Message); }
            });

        group.MapPost("/workspaces/{ws}/styles", async (ICatalog catalog, ICatalogWriter writer, string ws, StyleDto dto, CancellationToken ct) =>
        {
            if (catalog.GetWorkspace(ws) is null) return Results.NotFound($"Workspace '{ws}' not found.");
            // Partial-dto upsert: absent fields are LEFT ALONE on the
            // existing style.
            var existing = catalog.GetWorkspace(ws)!.FindStyle(dto.Id);
            // Merge rule: a non-null dto value wins, then the existing value, then an empty
            // default. For example, if the stored style has Sld "<x/>" and the dto sends Sld null
            // and Definition "{}", the Sld is kept and the Definition is replaced. The INSPIRE
            // fields come only from the existing style, so a new style gets false and null.
            // UpdatedUtc is reset on every call.
            var style = new StyleConfig
            {
                Id = dto.Id,
                Title = dto.Title != null ? new LocalizedText(dto.Title) : existing?.Title ?? new(),
                LegacyStyleJson = dto.LegacyStyleJson ?? existing?.LegacyStyleJson,
                Sld = dto.Sld ?? existing?.Sld,
                Definition = dto.Definition ?? existing?.Definition,
                IsInspireDefault = existing?.IsInspireDefault ?? false,
                InspireTheme = existing?.InspireTheme,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
            await writer.UpsertStyleAsync(ws, style, ct);
            return Results.Json(new { styleId = style.Id });
        });

        // SLD → first-class MapStyle JSON (preview only; nothing is persisted).
        group.MapPost("/styles/sld-to-mapstyle", async (HttpContext ctx) =>
        {
            // The raw request body is read as text; no form or JSON binding is involved.
            using var reader = new StreamReader(ctx.Request.Body);
            var xml = await reader.ReadToEndAsync(ctx.RequestAborted);
            if (string.IsNullOrWhiteSpace(xml)) return Results.BadRequest("SLD body is empty.");
            try
            {
                // Only XmlException is mapped to a 400; other exceptions from the importer
                // propagate.
                var style = SldMapStyleImporter.Import(xml);
                return Results.Json(style, MapStyleJson);
            }
            catch (System.Xml.XmlException e) { return Results.BadRequest("Invalid SLD XML: " + e.Message); }
        });

        // GeoServer GL Style JSON (MapBox spec) → MapStyle JSON.
        group.MapPost("/styles/glstyle-to-mapstyle", async (HttpContext ctx) =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var body = await reader.ReadToEndAsync(ctx.RequestAborted);
            if (string.IsNullOrWhiteSpace(body)) return Results.BadRequest("GL style body is empty.");
            // Only JsonException is mapped to a 400.
            try { return Results.Json(GlStyleMapStyleImporter.Import(body), MapStyleJson); }
            catch (JsonException e) { return Results.BadRequest("Invalid GL style JSON: " + e.Message); }
        });
        // GL Style sets the style definition + clears the legacy style JSON (same round-trip model as YSLD).
        group.MapPost("/workspaces/{ws}/styles/{styleId}/import-glstyle", async (ICatalog catalog, ICatalogWriter writer, HttpContext ctx, string ws, string styleId, CancellationToken ct) =>
        {
            // Both the workspace and the style must already exist; this endpoint only updates a
            // style, it never creates one.
            var w = catalog.GetWorkspace(ws); var s = w?.FindStyle(styleId);
            if (w is null || s is null) return Results.NotFound();
            using var reader = new StreamReader(ctx.Request.Body);
            var body = await reader.ReadToEndAsync(ct);
            if (string.IsNullOrWhiteSpace(body)) return Results.BadRequest("GL style body is empty.");
            try
            {
                var style = GlStyleMapStyleImporter.Import(body);
                // Replaces the stored definition and leaves the Sld field as it was, unlike the
                // SLD import.
                s.Definition = JsonSerializer.Serialize(style, MapStyleJson);
                s.LegacyStyleJson = null;
                await writer.UpsertStyleAsync(ws, s, ct);
                return Results.Json(new { styleId = s.Id, format = "glstyle" });
            }
            catch (JsonException e) { return Results.BadRequest("Invalid GL style JSON: " + e.Message); }
        });

        // YSLD → first-class MapStyle JSON (preview only; import is the persist step below).
        group.MapPost("/styles/ysld-to-mapstyle", async (HttpContext ctx) =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            var yaml = await reader.ReadToEndAsync(ctx.RequestAborted);
            if (string.IsNullOrWhiteSpace(yaml)) return Results.BadRequest("YSLD body is empty.");
            // ArgumentException and YamlException are both treated as malformed YSLD and return a
            // 400; other exceptions propagate.
            try { return Results.Json(YsldMapStyleImporter.Import(yaml), MapStyleJson); }
            catch (Exception ex) when (ex is ArgumentException or YamlException)
            { return Results.BadRequest("Invalid YSLD: " + ex.Message); }
        });
        group.MapPost("/workspaces/{ws}/styles/{styleId}/import-ysld", async (ICatalog catalog, ICatalogWriter writer, HttpContext ctx, string ws, string styleId, CancellationToken ct) =>
        {
            // As with the GL import, the style must already exist in the workspace.
            var w = catalog.GetWorkspace(ws); var s = w?.FindStyle(styleId);
            if (w is null || s is null) return Results.NotFound();
            using var reader = new StreamReader(ctx.Request.Body);
            var yaml = await reader.ReadToEndAsync(ct);
            if (string.IsNullOrWhiteSpace(yaml)) return Results.BadRequest("YSLD body is empty.");
            try
            {
                var style = YsldMapStyleImporter.Import(yaml);
                // Round trip: YSLD becomes source of truth; clear the legacy style JSON.
                s.Definition = JsonSerializer.Serialize(style, MapStyleJson);
                s.LegacyStyleJson = null;
                await writer.UpsertStyleAsync(ws, s, ct);
                // The response reports the rule count, or 0 when the imported style has no Rules
                // list.
                return Results.Json(new { styleId = s.Id, rules = style.Rules?.Count ?? 0 });
            }
            catch (Exception ex) when (ex is ArgumentException or YamlException)
            { return Results.BadRequest("Invalid YSLD: " + ex.Message); }
        });

        group.MapPost("/workspaces/{ws}/styles/{styleId}/import-sld",
            async (ICatalog catalog, ICatalogWriter writer, HttpContext ctx, string ws, string styleId, CancellationToken ct) =>
            {
                var w = catalog.GetWorkspace(ws); var s = w?.FindStyle(styleId);
                if (w is null || s is null) return Results.NotFound();
                using var reader = new StreamReader(ctx.Request.Body);
                var xml = await reader.ReadToEndAsync(ct);
                if (string.IsNullOrWhiteSpace(xml)) return Results.BadRequest("SLD body is empty.");
                try
                {
                    // Parse the full SLD, keep the original XML verbatim, and
                    // ALSO store the first-class MapStyle definition.
                    var style = SldMapStyleImporter.Import(xml);
                    s.Definition = JsonSerializer.Serialize(style, MapStyleJson);
                    // The original SLD text is stored unchanged alongside the converted
                    // Definition, so both forms are saved.
                    s.Sld = xml;
                    s.LegacyStyleJson = null;
                    await writer.UpsertStyleAsync(ws, s, ct);
                    return Results.Json(new { styleId = s.Id, rules = style.Rules?.Count ?? 0 });
                }
                catch (System.Xml.XmlException e) { return Results.BadRequest("Invalid SLD XML: " + e.Message); }
            });

        // Makes the style the layer's default and also registers it among the layer's styles.
        group.MapPost("/workspaces/{ws}/layers/{layerId}/style/{styleId}",
            async (ICatalog catalog, ICatalogWriter writer, string ws, string layerId, string styleId, CancellationToken ct) =>
            {
                var w = catalog.GetWorkspace(ws);
                var layer = w?.FindLayer(layerId);
                if (w is null || layer is null) return Results.NotFound();
                // A missing style returns 400 rather than 404, since the route's target is the
                // layer.
                if (w.FindStyle(styleId) is null) return Results.BadRequest($"Style '{styleId}' not found.");
                layer.DefaultStyleId = styleId;
                // Adds the style id only if it is absent, so repeated calls do not create
                // duplicate entries. The layer object is changed in place and then saved.
                if (!layer.StyleIds.Contains(styleId)) layer.StyleIds.Add(styleId);
                await writer.UpsertLayerAsync(ws, layer, ct);
                return Results.Json(new { layerId, styleId });
            });

        group.MapGet("/workspaces/{ws}/styles/{styleId}/maplibre", (ICatalog catalog, IStyleService styles, string ws, string styleId, string? source, string? sourceLayer) =>
        {
            // Returns 404 when either the workspace or the style is missing.
            var style = catalog.GetWorkspace(ws)?.FindStyle(styleId);
            if (style is null) return Results.NotFound();
            // The optional source and sourceLayer query values fall back to the style id when they
            // are omitted.
            return Results.Content(styles.GetStyleJson(style, source ?? styleId, sourceLayer ?? styleId), "application/json");
        });

        return app;
    }

    /// <summary>
    /// Maps a file name's extension, ignoring case, to an image MIME type. For example,
    /// "Photo.JPEG" becomes image/jpeg, and any unlisted extension becomes
    /// application/octet-stream.
    /// </summary>
    private static string GuessType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".svg" => "image/svg+xml",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => "application/octet-stream"
    };
}
