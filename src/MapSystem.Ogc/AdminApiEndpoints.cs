/*
 * Exposes the REST endpoints under /api for managing workspaces, data stores and layers, plus
 * tools to test and discover data stores and refresh a layer's extent. Each handler checks access
 * first, either the Admin role or WorkspaceAccess manage rights, and then validates its input. It
 * then changes catalog objects and saves them through ICatalogWriter. Responses are anonymous JSON
 * shapes built by the private projection helpers, and DataStoreDto and WorkspaceDto carry the
 * request bodies.
 */
using System.Linq;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Core.Text;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Files.Raster;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MapSystem.Ogc;

/// <summary>Admin API — Web UI'daki CRUD'ın arkasındaki REST yüzeyi (data store / katman
/// yönetimi). Kalıcilik <see cref="ICatalogWriter"/>; sonraki istek yeni haliyle çözümler.</summary>
public static class AdminApiEndpoints
{
    /// <summary>
    /// Registers every route on a single group and returns the same builder so the call can be
    /// chained at startup.
    /// </summary>
    public static IEndpointRouteBuilder MapMapSystemAdminApi(this IEndpointRouteBuilder app)
    {
        // Antiforgery token validation is turned off for the whole group, so these JSON posts need
        // no form token.
        var group = app.MapGroup("/api").DisableAntiforgery();

        group.MapGet("/workspaces", (ICatalog catalog) =>
            Results.Json(catalog.Workspaces.Select(ToSummary)));

        group.MapGet("/workspaces/{ws}", (ICatalog catalog, string ws) =>
        {
            var w = catalog.GetWorkspace(ws);
            return w == null ? Results.NotFound() : Results.Json(ToDetail(w));
        });

        group.MapPost("/workspaces", async (HttpContext ctx, ICatalog catalog, ICatalogWriter writer, WorkspaceDto dto,
            CancellationToken ct) =>
        {
            // Access depends on whether the id already exists. Creating a new workspace needs the
            // Admin role, while updating an existing one needs manage rights on it. RequireManage
            // returns null when allowed and an IResult to return when denied.
            var existing = catalog.GetWorkspace(dto.Id);
            if (existing == null)
            {
                if (!ctx.User.IsInRole("Admin")) return Results.Forbid();
            }
            else if (WorkspaceAccess.RequireManage(ctx, catalog, dto.Id) is { } deny) return deny;

            // An existing workspace is changed in place. A null Title or a null or empty Languages
            // list leaves that value unchanged, so a body with only an Id changes nothing.
            var ws = existing ?? new Workspace { Id = dto.Id };
            if (dto.Title != null) ws.Title = new LocalizedText(dto.Title);
            if (dto.Languages is { Count: > 0 }) ws.Languages = dto.Languages;
            await writer.UpsertWorkspaceAsync(ws, ct);
            return Results.Json(ToDetail(ws));
        });

        group.MapDelete("/workspaces/{ws}", async (HttpContext ctx, ICatalogWriter writer, string ws,
            CancellationToken ct) =>
        {
            // Deleting a workspace always needs the Admin role; manage rights on the workspace are
            // not enough.
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();
            await writer.DeleteWorkspaceAsync(ws, ct);
            return Results.NoContent();
        });

        group.MapPost("/workspaces/{ws}/datastores", async (HttpContext ctx, ICatalog catalog,
            ICatalogWriter writer, string ws, DataStoreDto dto, CancellationToken ct) =>
        {
            // The existence check runs before the permission check, so an unknown workspace gives
            // 404 to any caller.
            if (catalog.GetWorkspace(ws) == null) return Results.NotFound($"Workspace '{ws}' not found.");
            if (WorkspaceAccess.RequireManage(ctx, catalog, ws) is { } deny) return deny;
            if (!TryParseKind(dto.Kind, out var kind)) return Results.BadRequest($"Unknown data store kind '{dto.Kind}'.");
            // Missing optional fields become defaults: an empty LocalizedText, an empty connection
            // string and an empty options dictionary.
            var store = new DataStoreConfig
            {
                Id = dto.Id, Kind = kind,
                Title = dto.Title == null ? new LocalizedText() : new LocalizedText(dto.Title),
                ConnectionString = dto.ConnectionString ?? "",
                Options = dto.Options ?? new()
            };
            await writer.UpsertDataStoreAsync(ws, store, ct);
            // The response comes from ToStoreDto, so the connection string itself is never sent
            // back.
            return Results.Json(ToStoreDto(store));
        });

        group.MapDelete("/workspaces/{ws}/datastores/{id}", async (HttpContext ctx, ICatalog catalog,
            ICatalogWriter writer, string ws, string id, CancellationToken ct) =>
        {
            // The workspace is not looked up here; what happens for an unknown workspace or store
            // id is up to the writer.
            if (WorkspaceAccess.RequireManage(ctx, catalog, ws) is { } deny) return deny;
            await writer.DeleteDataStoreAsync(ws, id, ct);
            return Results.NoContent();
        });

        // Önizleme/keşif — çalışan yönetici de kimlik bilgisi girip Test/Keşif'i kullanır.
        group.MapPost("/datastores/test", async (HttpContext ctx, ICatalog catalog, IDataStoreFactory factory,
            DataStoreDto dto, CancellationToken ct) =>
        {
            // Testing is allowed for anyone who can manage at least one workspace, not one
            // workspace in particular.
            if (RequireAnyManage(ctx, catalog) is { } deny) return deny;
            if (!TryParseKind(dto.Kind, out var kind)) return Results.BadRequest($"Unknown data store kind '{dto.Kind}'.");
            // The config is temporary and never saved, and Title and Options from the body are not
            // used.
            var store = new DataStoreConfig { Id = dto.Id, Kind = kind, ConnectionString = dto.ConnectionString ?? "" };
            try
            {
                // Both a false result and an exception still return HTTP 200, with ok=false and a
                // message, so the UI reads one shape.
                var ok = await factory.Open(store).TestConnectionAsync(ct);
                return Results.Json(new
                {
                    ok,
                    message = ok
                        ? UiText.T("Bağlantı başarılı.", "Connection successful.")
                        : UiText.T("Bağlantı kurulamadı.", "Connection failed.")
                });
            }
            catch (Exception ex)
            {
                return Results.Json(new { ok = false, message = ex.Message });
            }
        });

        group.MapPost("/datastores/discover", async (HttpContext ctx, ICatalog catalog, IDataStoreFactory factory,
            DataStoreDto dto, CancellationToken ct) =>
        {
            if (RequireAnyManage(ctx, catalog) is { } deny) return deny;
            if (!TryParseKind(dto.Kind, out var kind)) return Results.BadRequest($"Unknown data store kind '{dto.Kind}'.");
            var store = new DataStoreConfig { Id = dto.Id, Kind = kind, ConnectionString = dto.ConnectionString ?? "" };
            try
            {
                return Results.Json(await factory.Open(store).DiscoverLayersAsync(ct));
            }
            catch (Exception ex)
            {
                // Unlike the test endpoint, a failed discovery returns status 502 with the
                // exception message under "error".
                return Results.Json(new { error = ex.Message }, statusCode: 502);
            }
        });

        group.MapPost("/workspaces/{ws}/layers", async (HttpContext ctx, ICatalog catalog,
            ICatalogWriter writer, string ws, LayerConfig layer, CancellationToken ct) =>
        {
            var w = catalog.GetWorkspace(ws);
            if (w == null) return Results.NotFound($"Workspace '{ws}' not found.");
            if (WorkspaceAccess.RequireManage(ctx, catalog, ws) is { } deny) return deny;
            // A layer must point to a data store that already exists in the same workspace, so
            // create the store before its layers.
            if (w.FindDataStore(layer.DataStoreId) == null)
                return Results.BadRequest($"Data store '{layer.DataStoreId}' not found in workspace.");
            // The timestamp is set on the server, which overrides any UpdatedUtc sent in the body.
            layer.UpdatedUtc = DateTimeOffset.UtcNow;
            await writer.UpsertLayerAsync(ws, layer, ct);
            return Results.Json(new { layer.Id, Status = layer.Status.ToString() });
        });

        group.MapDelete("/workspaces/{ws}/layers/{id}", async (HttpContext ctx, ICatalog catalog,
            ICatalogWriter writer, string ws, string id, CancellationToken ct) =>
        {
            if (WorkspaceAccess.RequireManage(ctx, catalog, ws) is { } deny) return deny;
            await writer.DeleteLayerAsync(ws, id, ct);
            return Results.NoContent();
        });

        // Katmanın kaynaktan okunan kaplamını WGS84 kutu olarak çeker ve config'e yazar.
        // Kaynak <see cref="IExtentSource"/> sunuyorsa ondan, raster depoda ise dataset'ten okunur.
        group.MapPost("/workspaces/{ws}/layers/{id}/extent",
            async (HttpContext ctx, ICatalog catalog, ICatalogWriter writer,
                IDataStoreFactory factory, string ws, string id, CancellationToken ct) =>
            {
                if (catalog.GetWorkspace(ws) == null) return Results.NotFound($"Workspace '{ws}' not found.");
                if (WorkspaceAccess.RequireManage(ctx, catalog, ws) is { } deny) return deny;
                var resolved = catalog.ResolveLayer(ws, id);
                if (resolved == null) return Results.NotFound($"Layer '{ws}:{id}' not found.");
                var ds = factory.Open(resolved.DataStore);
                // A store that implements IExtentSource is used first. Otherwise a raster store
                // reads the extent from its dataset. Any other store gives null, which leads to
                // 400.
                var extent = ds is IExtentSource src
                    ? await src.GetExtentWgs84Async(resolved.Layer, ct)
                    : (ds as IRasterDataStore)?.GetWgs84Extent(resolved.Layer);
                if (extent is null)
                    return Results.BadRequest(new { error = "The source could not report an extent for this layer." });

                // The old extent is kept before it is overwritten so the response can show both.
                // Before is null when the layer had no extent yet.
                var before = resolved.Layer.Extent;
                resolved.Layer.Extent = extent.Value;
                resolved.Layer.UpdatedUtc = DateTimeOffset.UtcNow;
                await writer.UpsertLayerAsync(ws, resolved.Layer, ct);
                return Results.Json(new
                {
                    Layer = $"{ws}:{id}",
                    Before = before is { } b ? new[] { b.MinX, b.MinY, b.MaxX, b.MaxY } : null,
                    Extent = new[] { extent.Value.MinX, extent.Value.MinY, extent.Value.MaxX, extent.Value.MaxY }
                });
            });

        return app;
    }

    /// <summary>
    /// Returns null to allow the call. Example: a user without the Admin role who can manage one of
    /// three workspaces gets null, because Any stops at the first match.
    /// </summary>
    private static IResult? RequireAnyManage(HttpContext ctx, ICatalog catalog) =>
        ctx.User.IsInRole("Admin") || catalog.Workspaces.Any(w => WorkspaceAccess.CanManage(ctx.User, catalog, w.Id))
            ? null
            : Results.Forbid();

    /// <summary>
    /// Parsing ignores case, so "postgis" and "PostGis" give the same value. Numeric strings are
    /// also accepted by Enum.TryParse. Any result equal to the enum's default (value 0) counts as
    /// unknown.
    /// </summary>
    private static bool TryParseKind(string kind, out DataStoreKind result) =>
        Enum.TryParse(kind, true, out result) && result != default;

    /// <summary>
    /// Lists show only counts of data stores, layers and styles, so the response stays small.
    /// </summary>
    private static object ToSummary(Workspace w) => new
    {
        w.Id, w.Title, w.Languages,
        DataStores = w.DataStores.Count, Layers = w.Layers.Count, Styles = w.Styles.Count
    };

    /// <summary>
    /// Enum values are sent as their names, not numbers, and each data store goes through the same
    /// projection as the create response.
    /// </summary>
    private static object ToDetail(Workspace w) => new
    {
        w.Id, w.Title, w.Languages,
        DataStores = w.DataStores.Select(ToStoreDto),
        Layers = w.Layers.Select(l => new
        {
            l.Id, l.DataStoreId, l.Title, Kind = l.Kind.ToString(), Status = l.Status.ToString(),
            Protocols = l.Protocols.ToString()
        }),
        Styles = w.Styles.Select(s => new { s.Id, s.Title, s.IsInspireDefault })
    };

    /// <summary>
    /// Only whether a connection string is set is reported, along with the last test time.
    /// </summary>
    private static object ToStoreDto(DataStoreConfig s) => new
    {
        s.Id, Kind = s.Kind.ToString(), s.Title,
        HasConnectionString = !string.IsNullOrEmpty(s.ConnectionString), s.LastTestedUtc
    };

    /// <summary>
    /// For workspace updates, null Title or Languages means "keep the current value".
    /// </summary>
    public record WorkspaceDto(string Id, Dictionary<string, string>? Title, List<string>? Languages);

    /// <summary>
    /// Kind is the enum name as text and is parsed by TryParseKind. Title, ConnectionString and
    /// Options may be null and get defaults when a store is created.
    /// </summary>
    public record DataStoreDto(string Id, string Kind, Dictionary<string, string>? Title,
        string? ConnectionString, Dictionary<string, string>? Options);
}
