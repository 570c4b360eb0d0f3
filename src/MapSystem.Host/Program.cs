using System.Threading.RateLimiting;
using MapSystem.Core.Catalog;
using MapSystem.Core.Configuration;
using MapSystem.Core.Runtime;
using MapSystem.Core.Security;
using MapSystem.DataStores.DependencyInjection;
using MapSystem.Host;
using MapSystem.Ogc;
using MapSystem.Orchestrator.DependencyInjection;
using MapSystem.Rendering;
using MapSystem.Rendering.DependencyInjection;
using MapSystem.Styles.DependencyInjection;
using MapSystem.Tiles;
using MapSystem.Tiles.Cache;
using MapSystem.Tiles.Diagnostics;
using MapSystem.Tiles.Seeding;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using StackExchange.Redis;
// The program's start: binds the options, registers every part's services and maps the endpoints.
// Each part's lines stand in their own section below.

var builder = WebApplication.CreateBuilder(args);

// ---- Core: options, catalog, settings ----
// The data directory is "data" under the content root unless MapSystem:DataDirectory names one; a
// relative one is taken against the content root too, so every part sees the same absolute path.
builder.Configuration["MapSystem:DataDirectory"] = Path.GetFullPath(
    builder.Configuration["MapSystem:DataDirectory"] is { Length: > 0 } dataDir ? dataDir : "data",
    builder.Environment.ContentRootPath);
builder.Services.Configure<MapSystemCoreOptions>(builder.Configuration.GetSection(MapSystemCoreOptions.SectionName));
builder.Services.AddSingleton<ISecretProtector, DataProtectionSecretProtector>();
builder.Services.AddSingleton<ICatalogStore, FileCatalogStore>();
builder.Services.AddSingleton<CatalogService>();
builder.Services.AddSingleton<ICatalog>(sp => sp.GetRequiredService<CatalogService>());
builder.Services.AddSingleton<ICatalogWriter>(sp => sp.GetRequiredService<CatalogService>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<CatalogService>());
// Without MapSystem:Redis the node runs alone; with it, one shared connection serves every part.
if (builder.Configuration["MapSystem:Redis"] is { Length: > 0 } redis)
{
    builder.Services.AddSingleton<IConnectionMultiplexer>(_ =>
    {
        var redisOptions = ConfigurationOptions.Parse(redis);
        redisOptions.AbortOnConnectFail = false;
        return ConnectionMultiplexer.Connect(redisOptions);
    });
    builder.Services.AddSingleton<ICatalogCache, RedisCatalogCache>();
    builder.Services.AddSingleton<IDistributedLock, RedisDistributedLock>();
}
else
{
    builder.Services.AddSingleton<ICatalogCache, NullCatalogCache>();
    builder.Services.AddSingleton<IDistributedLock, LocalDistributedLock>();
}
builder.Services.AddSingleton<ISystemSettingsService, FileSystemSettingsService>();
builder.Services.AddSingleton<ResourceGovernor>();
builder.Services.AddSingleton<StyleIconStore>();
builder.Services.AddSingleton<MapSystemMetrics>();

// ---- DataStores ----
builder.Services.AddMapSystemDataStores();

// ---- Styles / Rendering ----
builder.Services.AddMapSystemStyles();
builder.Services.AddMapSystemRendering(builder.Configuration);

// ---- Tiles ----
builder.Services.Configure<TilesOptions>(builder.Configuration.GetSection(TilesOptions.SectionName));
builder.Services.AddSingleton<TileStats>();
builder.Services.AddSingleton<SqliteTileCache>();
// The cache the options name: an in-process L1 of L1Capacity tiles over the SQLite cache, with Redis between them
// for "hybrid" (which the cluster warnings call "redis").
builder.Services.AddSingleton<ITileCache>(sp =>
{
    var o = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<TilesOptions>>().Value;
    ITileCache l2 = sp.GetRequiredService<SqliteTileCache>();
    if (o.CacheProvider.ToLowerInvariant() is "hybrid" or "redis") l2 = new TieredTileCache(ActivatorUtilities.CreateInstance<RedisTileCache>(sp), l2);
    return new TieredTileCache(new MemoryTileCache(o.L1Capacity), l2);
});
builder.Services.AddSingleton<IRasterTileStore, SqliteRasterTileStore>();
builder.Services.AddSingleton<ITileService, TileService>();
builder.Services.AddSingleton<ISeedQueue, InMemorySeedQueue>();
builder.Services.AddSingleton<ISeedProgressStore, InMemorySeedProgressStore>();
builder.Services.AddSingleton<IAutoSeedGate>(AlwaysOpenGate.Instance);
builder.Services.AddHostedService<SeedWorker>();
builder.Services.AddHostedService<DataSourceWarmupService>();
builder.Services.AddHostedService<OverviewPrewarmService>();

// ---- Orchestrator ----
builder.Services.AddMapSystemOrchestrator(builder.Configuration);
// The node-to-node services talk to the peers, which only a Redis cluster has.
if (!string.IsNullOrWhiteSpace(builder.Configuration["MapSystem:Redis"]))
{
    builder.Services.AddSingleton<TilePyramidTransfer>();
    builder.Services.AddSingleton<DistributedRenderer>();
    builder.Services.AddHostedService<TileCacheSyncService>();
    if (string.Equals(builder.Configuration["MapSystem:Cluster:Mode"], "Mesh", StringComparison.OrdinalIgnoreCase))
        builder.Services.AddHostedService<CatalogMeshSyncService>();
}

// ---- Ogc services ----
// Every built-in geoprocess goes to the ProcessRegistry.
foreach (var process in typeof(MapSystem.Ogc.Processes.ProcessRegistry).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false } && t.IsAssignableTo(typeof(MapSystem.Ogc.Processes.IGeoProcess))))
    builder.Services.AddSingleton(typeof(MapSystem.Ogc.Processes.IGeoProcess), process);
builder.Services.AddSingleton<MapSystem.Ogc.Processes.ProcessRegistry>();
builder.Services.AddSingleton<MapSystem.Ogc.Metadata.CatalogTemplateService>();
builder.Services.AddSingleton<LayerBoundsService>();
builder.Services.AddSingleton<TileCacheAdmin>();
builder.Services.AddSingleton<GpuMonitor>();
builder.Services.AddSingleton<IKeyRingExchange, KeyRingExchange>();

// ---- Admin, auth, backup ----
// A restore staged through the backup API is applied before any store opens the data directory.
var adminCore = builder.Configuration.GetSection(MapSystemCoreOptions.SectionName)
    .Get<MapSystemCoreOptions>() ?? new();
RestoreOnStartup.ApplyPendingRestore(adminCore, Console.WriteLine);
builder.Services.Configure<BackupOptions>(builder.Configuration.GetSection(BackupOptions.SectionName));
builder.Services.AddSingleton<IUserService, FileUserService>();
builder.Services.AddSingleton<IAuditLog, InMemoryAuditLog>();
builder.Services.AddSingleton<PmTilesExportService>();
// Sign-in: the cookie AuthApiEndpoints issues; a refused API call answers 403 instead of redirecting.
builder.Services.AddAuthentication("Cookies").AddCookie("Cookies", o =>
{
    o.LoginPath = "/login";
    o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
});
builder.Services.AddAuthorization();
builder.Services.AddAntiforgery();
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    o.AddPolicy("auth", ctx => RateLimitPartition.GetFixedWindowLimiter(
        ctx.Connection.RemoteIpAddress?.ToString() ?? "",
        _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1) }));
});
// Data-protection keys live in the data directory's keys/ folder (which backups carry); with MapSystem:Redis
// every node also shares them through one Redis list. One application name, so any node or restored copy reads them.
builder.Services.AddDataProtection().SetApplicationName("MapSystem");
builder.Services.AddOptions<KeyManagementOptions>()
    .Configure<IServiceProvider>((o, sp) => o.XmlRepository = new RedisXmlRepository(
        () => sp.GetService<IConnectionMultiplexer>(),
        new FileSystemXmlRepository(
            new DirectoryInfo(Path.Combine(BackupApiEndpoints.ResolveDataDirectory(adminCore), "keys")),
            sp.GetRequiredService<ILoggerFactory>()),
        adminCore.RedisKeyPrefix + ":dataprotection-keys"));

// ---- UI ----
// The framework's and npm libraries' static web assets are served from the build output in every environment, not only Development.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddSingleton<Localizer>();

var app = builder.Build();

// ---- middleware ----
// /{ws}/ogc/..., /{ws}/csw and /{ws}/wps serve /ogc/..., /csw and /wps scoped to workspace {ws}; routing runs after the rewrite.
app.Use((ctx, next) =>
{
    var scoped = System.Text.RegularExpressions.Regex.Match(ctx.Request.Path.Value ?? "", "^/([^/]+)(/ogc(?:/.*)?|/csw|/wps)$");
    if (scoped.Success) (ctx.Items[OgcShared.ScopeItem], ctx.Request.Path) = (scoped.Groups[1].Value, scoped.Groups[2].Value);
    return next();
});
// The UI language (Localizer): tr unless the culture cookie or the browser asks for en; formats stay the machine's.
app.UseRequestLocalization(o => o.AddSupportedUICultures("tr", "en").DefaultRequestCulture =
    new(System.Globalization.CultureInfo.CurrentCulture, new System.Globalization.CultureInfo("tr")));
app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();
app.UseAntiforgery();
// Every administrative call that changes something (not GET/HEAD) lands in the audit ring, and so does every refused one (403);
// node-to-node gossip (heartbeats, leader announcements) stays out so it cannot push the administrative entries out.
app.Use(async (ctx, next) =>
{
    await next();
    if (ctx.Request.Path.StartsWithSegments("/api") && !ctx.Request.Path.StartsWithSegments("/api/cluster/gossip")
        && (ctx.Response.StatusCode == StatusCodes.Status403Forbidden
        || !HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method)))
        ctx.RequestServices.GetRequiredService<IAuditLog>().Record(new AuditEntry(
            DateTimeOffset.UtcNow.ToString("O"), ctx.User.Identity?.Name ?? "-", ctx.Connection.RemoteIpAddress?.ToString() ?? "-",
            ctx.Request.Method + " " + ctx.Request.Path, ctx.Response.StatusCode, Environment.MachineName));
});
// Management endpoints (/api/...) need a session, as the API docs say (403, as the handlers refuse); sign-in and the node-to-node routes
// (join, gossip), which carry their own cluster credential, are reached without one.
string[] anonymousApi = ["/api/auth/login-form", "/api/auth/logout", "/api/auth/me", "/api/cluster/join", "/api/cluster/gossip"];
app.Use((ctx, next) => ctx.Request.Path.StartsWithSegments("/api") && ctx.User.Identity?.IsAuthenticated != true
    && !anonymousApi.Any(p => ctx.Request.Path.StartsWithSegments(p))
        ? Results.Forbid().ExecuteAsync(ctx) : next());

// ---- endpoints: Ogc services ----
app.MapMapSystemOgc();
app.MapMapSystemRasterMaps();

// ---- endpoints: Admin, auth, backup, cluster ----
app.MapMapSystemClusterApi();
app.MapMapSystemClusterGossip();
app.MapMapSystemAuthApi();
app.MapMapSystemAdminApi();
app.MapMapSystemRestConfigApi();
app.MapMapSystemStylesApi();
app.MapMapSystemMetadataApi();
app.MapMapSystemSeedingApi();
app.MapMapSystemTileCacheApi();
app.MapMapSystemSettingsApi();
app.MapMapSystemStatsApi();
app.MapMapSystemBackupApi();
app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
app.MapGet("/health/ready", (IServiceProvider sp) =>
    Directory.Exists(BackupApiEndpoints.ResolveDataDirectory(adminCore))
    && sp.GetService<IConnectionMultiplexer>() is not { IsConnected: false }
        ? Results.Ok(new { status = "ready" }) : Results.StatusCode(StatusCodes.Status503ServiceUnavailable));
app.MapGet("/metrics", (MapSystemMetrics metrics) =>
    Results.Text(metrics.ToPrometheusText(), "text/plain; version=0.0.4"));

// ---- endpoints: UI ----
// The language links store the culture in the cookie that request localization reads (tr, the default, or en).
app.MapGet("/set-culture", (string culture, string? redirect, HttpContext ctx) =>
{
    ctx.Response.Cookies.Append(CookieRequestCultureProvider.DefaultCookieName,
        CookieRequestCultureProvider.MakeCookieValue(new RequestCulture(culture is "en" ? "en" : "tr")));
    return Results.LocalRedirect(redirect ?? "/");
});
app.MapStaticAssets();
app.MapRazorComponents<MapSystem.Host.Components.App>().AddInteractiveServerRenderMode();

app.Run();

/// <summary>The program's start; public so that tests can host it.</summary>
public partial class Program;
