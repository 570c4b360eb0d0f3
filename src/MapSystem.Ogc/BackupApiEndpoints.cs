using System.IO.Compression;
using System.Text.Json;
using MapSystem.Core.Configuration;
using MapSystem.Core.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace MapSystem.Ogc;

/// <summary>
/// Backup over the wire, without SSH and without touching the server's console.
/// Everything is admin-gated.
///
/// The ZIP is streamed: a backup can weigh gigabytes of cache and must not be
/// materialised in memory.
/// </summary>
public static class BackupApiEndpoints
{
    /// <summary>Folder under <c>DataDirectory</c> that holds the tile cache — the part that makes a backup heavy.</summary>
    private const string CacheFolder = "tile-cache";

    public static IEndpointRouteBuilder MapMapSystemBackupApi(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/backup")
            .DisableAntiforgery();

        // ---- Download ---------------------------------------------------
        group.MapGet("", async (
            HttpContext ctx,
            IOptions<MapSystemCoreOptions> core,
            IOptions<BackupOptions> backup,
            ILoggerFactory loggers,
            bool? includeCache,
            CancellationToken ct) =>
        {
            var log = loggers.CreateLogger("MapSystem.Backup");

            if (!backup.Value.ApiEnabled)
                return Results.NotFound(new
                {
                    error = "Backup over HTTP is disabled (MapSystem:Backup:ApiEnabled)."
                });
            // The ApiEnabled switch is checked first, so a disabled API answers 404 to everyone,
            // admins included.
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();

            var dir = ResolveDataDirectory(core.Value);
            if (!Directory.Exists(dir))
                return Results.Problem($"Data directory not found: {dir}");

            var withCache = includeCache ?? false;
            var fileName = $"mapsystem-{Sanitize(core.Value.NodeId)}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.zip";
            log.LogWarning("Backup downloaded by {User} (cache={Cache}) -> {Name}",
                ctx.User.Identity?.Name ?? "?", withCache, fileName);

            // Content-Length is not known up front (compression in flight):
            // we leave it chunked and assume that cost with no complaint.
            ctx.Response.Headers.ContentDisposition = $"attachment; filename=\"{fileName}\"";
            ctx.Response.ContentType = "application/zip";

            // Kestrel has AllowSynchronousIO off by default and ZipArchive.Dispose
            // writes synchronously (offset patching). You turn it on only for this
            // response — the restriction exists to protect the rest of the server.
            var bodyControl = ctx.Features.Get<IHttpBodyControlFeature>();
            if (bodyControl is not null) bodyControl.AllowSynchronousIO = true;

            using var zip = new ZipArchive(ctx.Response.Body, ZipArchiveMode.Create, leaveOpen: true);
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                // A cancelled download stops between files; the client then has a truncated ZIP.
                ct.ThrowIfCancellationRequested();

                // Separators are normalised to '/' so entry names and the cache prefix check are
                // the same on Windows and Unix.
                var relative = Path.GetRelativePath(dir, file).Replace('\\', '/');
                // Only the top-level tile-cache folder is excluded; a nested folder with the same
                // name is still included.
                if (!withCache && relative.StartsWith(CacheFolder + "/", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A file that fails mid-copy may leave a partial entry in the archive, since the
                // entry is created before the read.
                try
                {
                    var entry = zip.CreateEntry(relative, CompressionLevel.Fastest);
                    await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    await using var target = entry.Open();
                    await source.CopyToAsync(target, ct);
                }
                catch (IOException ex)
                {
                    // A file in use (a partially written SQLite) does not cancel
                    // the backup: it is a cache or an active journal, and restoring
                    // without it is recoverable. We log it and move on.
                    log.LogWarning(ex, "Backup skipped a file in use: {File}", relative);
                }
            }

            // The body has already been written, so no further result content is sent. The ZIP's
            // central directory is written when the using declaration disposes the archive after
            // this return.
            return Results.Empty;
        });

        // ---- Info -------------------------------------------------------
        group.MapGet("/info", (HttpContext ctx, IOptions<MapSystemCoreOptions> core, bool? includeCache) =>
        {
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();

            var dir = ResolveDataDirectory(core.Value);
            if (!Directory.Exists(dir))
                return Results.Problem($"Data directory not found: {dir}");

            var withCache = includeCache ?? false;
            long bytes = 0;
            int files = 0;
            var byFolder = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(dir, file).Replace('\\', '/');
                // Files directly in the data directory are grouped under "(root)"; e.g.
                // "workspaces/a.json" counts toward "workspaces".
                var top = relative.Contains('/') ? relative[..relative.IndexOf('/')] : "(root)";
                // Unlike the download, the cache test here compares only the top-level folder
                // name.
                if (!withCache && string.Equals(top, CacheFolder, StringComparison.OrdinalIgnoreCase))
                    continue;

                var length = new FileInfo(file).Length;
                bytes += length;
                files++;
                byFolder[top] = byFolder.TryGetValue(top, out var acc) ? acc + length : length;
            }

            return Results.Json(new
            {
                dataDirectory = dir,
                includeCache = withCache,
                files,
                bytes,
                hasKeyRing = Directory.Exists(Path.Combine(dir, "keys")),
                hasCatalog = Directory.Exists(Path.Combine(dir, "workspaces")),
                folders = byFolder
                    .OrderByDescending(p => p.Value)
                    .Select(p => new { folder = p.Key, bytes = p.Value })
            });
        });

        // ---- Inspect an uploaded ZIP without unpacking it ---------------
        group.MapPost("/inspect", async (
            HttpContext ctx,
            IFormFile file,
            CancellationToken ct) =>
        {
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();

            try
            {
                await using var stream = file.OpenReadStream();
                var manifest = await ReadManifestAsync(stream, file.FileName, file.Length, ct);
                return Results.Json(manifest);
            }
            catch (Exception ex)
            {
                // Any failure, including a stream that is not a ZIP, is reported as 400 with the
                // exception message.
                return Results.BadRequest(new { error = "Backup could not be read: " + ex.Message });
            }
        }).DisableAntiforgery();

        // ---- Stage a restore — applies on the next restart --------------
        group.MapPost("/stage", async (
            HttpContext ctx,
            IOptions<MapSystemCoreOptions> core,
            ILoggerFactory loggers,
            IFormFile file,
            CancellationToken ct) =>
        {
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();

            var log = loggers.CreateLogger("MapSystem.Backup");
            var dir = ResolveDataDirectory(core.Value);

            // We reject it if it is not a valid backup (it would not carry the key ring).
            BackupManifest manifest;
            // The upload is read twice, once to validate and once to copy, so each pass opens a
            // fresh stream instead of rewinding the first one.
            await using (var check = file.OpenReadStream())
                manifest = await ReadManifestAsync(check, file.FileName, file.Length, ct);
            // Validation runs before anything is written; a rejected upload leaves any previously
            // staged restore in place.
            if (!manifest.HasKeyRing)
                return Results.BadRequest(new
                {
                    error = "The backup has no keys/ folder: connection strings could not be decrypted, restore refused."
                });
            if (!manifest.HasCatalog)
                return Results.BadRequest(new
                {
                    error = "The backup has no workspaces/ folder: the catalogue is missing."
                });

            // Staging overwrites an earlier restore.zip and marker, so only the latest upload
            // stays pending.
            await using (var check = file.OpenReadStream())
                await StageRestoreAsync(dir, check, file.FileName,
                    ctx.User.Identity?.Name, ct);

            log.LogWarning("Restore staged by {User} from {File} ({Size} B) — applies on next start.",
                ctx.User.Identity?.Name ?? "?", file.FileName, file.Length);

            return Results.Json(new { staged = true, manifest, applyOn = "restart" });
        }).DisableAntiforgery();

        // ---- Discard a staged restore before the next start --------------
        group.MapDelete("/stage", (HttpContext ctx, IOptions<MapSystemCoreOptions> core) =>
        {
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();
            CancelStagedRestore(ResolveDataDirectory(core.Value));
            return Results.Json(new { staged = false });
        });

        // ---- What is pending --------------------------------------------
        group.MapGet("/stage", (HttpContext ctx, IOptions<MapSystemCoreOptions> core) =>
        {
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();
            var dir = ResolveDataDirectory(core.Value);
            var marker = MarkerPath(dir);
            if (!File.Exists(marker)) return Results.Json(new { staged = false });

            var lines = File.ReadAllLines(marker);
            return Results.Json(new
            {
                staged = true,
                stagedAt = lines.ElementAtOrDefault(0),
                stagedBy = lines.ElementAtOrDefault(1),
                file = lines.ElementAtOrDefault(2)
            });
        });

        // ---- Audit -------------------------------------------------------
        app.MapGet("/api/audit", (
            HttpContext ctx,
            IAuditLog audit,
            int? take) =>
        {
            if (!ctx.User.IsInRole("Admin")) return Results.Forbid();
            // A missing take means 200; any value is clamped into 1 to 5000, so 0 gives 1 and
            // 10000 gives 5000.
            return Results.Json(audit.Recent(Math.Clamp(take ?? 200, 1, 5000)));
        });

        return group;
    }

    /// <summary>
    /// Parks an uploaded ZIP in the staging directory, so that the restore is
    /// applied before anything opens the files instead of on top of a live directory.
    /// </summary>
    public static async Task StageRestoreAsync(
        string dataDir, Stream source, string fileName, string? user, CancellationToken ct)
    {
        // Staging lives beside the data directory, not inside it, so CancelStagedRestore can
        // delete the whole staging folder without touching live data.
        Directory.CreateDirectory(StagingDirectory(dataDir));
        var archive = Path.Combine(StagingDirectory(dataDir), "restore.zip");

        await using (var target = File.Create(archive))
            await source.CopyToAsync(target, ct);

        // The marker is written only after the archive copy completes, so a pending restore never
        // points at a half-written restore.zip. Line order is fixed: time, user, file name; GET
        // /stage and StagedRestoreName read lines 0 to 2 by position.
        await File.WriteAllTextAsync(MarkerPath(dataDir),
            $"{DateTimeOffset.UtcNow:O}\n{user}\n{fileName}\n", ct);
    }

    /// <summary>Throws away a staged restore before it applies.</summary>
    public static void CancelStagedRestore(string dataDir)
    {
        // Each delete is guarded separately and errors are swallowed, so a failure on the marker
        // still lets the staging folder be removed, and cancelling with nothing staged is a no-op.
        try { if (File.Exists(MarkerPath(dataDir))) File.Delete(MarkerPath(dataDir)); } catch { }
        try { if (Directory.Exists(StagingDirectory(dataDir))) Directory.Delete(StagingDirectory(dataDir), recursive: true); } catch { }
    }

    public static string? StagedRestoreName(string dataDir)
    {
        try
        {
            // A marker with fewer than three lines still reports a pending restore, named
            // "restore.zip".
            return File.Exists(MarkerPath(dataDir))
                ? File.ReadAllLines(MarkerPath(dataDir)).ElementAtOrDefault(2) ?? "restore.zip"
                : null;
        }
        catch { return null; }
    }

    /// <summary>Reads the backup without unpacking it: file list plus a collection summary.</summary>
    public static async Task<BackupManifest> ReadManifestAsync(
        Stream stream, string fileName, long size, CancellationToken ct)
    {
        // ZipArchive needs Seek; a stream that does not offer it is buffered in memory first, and
        // a seekable one (a kept upload file) is read in place, whatever its size.
        await using var buffer = stream.CanSeek ? null : new MemoryStream();
        if (buffer is not null)
        {
            await stream.CopyToAsync(buffer, ct);
            buffer.Position = 0;
        }

        using var zip = new ZipArchive(buffer ?? stream, ZipArchiveMode.Read, leaveOpen: true);
        var entries = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();

        var workspaces = new List<WorkspaceSummary>();
        foreach (var entry in zip.Entries.Where(e =>
            e.FullName.Replace('\\', '/').StartsWith("workspaces/", StringComparison.OrdinalIgnoreCase) &&
            e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                await using var s = entry.Open();
                using var doc = await JsonDocument.ParseAsync(s, cancellationToken: ct);
                var root = doc.RootElement;
                workspaces.Add(new WorkspaceSummary(
                    root.TryGetProperty("id", out var id) ? id.GetString() ?? entry.Name : entry.Name,
                    Count(root, "layers"),
                    Count(root, "styles"),
                    Count(root, "dataStores")));
            }
            catch
            {
                // An entry that cannot be opened or parsed is still listed, with -1 counts,
                // instead of failing the whole inspection.
                workspaces.Add(new WorkspaceSummary(entry.Name, -1, -1, -1));
            }
        }

        return new BackupManifest(
            FileName: fileName,
            Size: size,
            Entries: entries.Count,
            HasKeyRing: entries.Any(e => e.StartsWith("keys/", StringComparison.OrdinalIgnoreCase)),
            HasCatalog: entries.Any(e => e.StartsWith("workspaces/", StringComparison.OrdinalIgnoreCase)),
            HasUsers: entries.Any(e => e.Equals("users.json", StringComparison.OrdinalIgnoreCase)),
            HasNodeToken: entries.Any(e => e.Equals("node.token", StringComparison.OrdinalIgnoreCase)),
            IncludesCache: entries.Any(e => e.StartsWith("tile-cache/", StringComparison.OrdinalIgnoreCase)),
            Workspaces: workspaces);
    }

    /// <summary>Resolves the data directory; a relative path is taken against the application's base directory.</summary>
    public static string ResolveDataDirectory(MapSystemCoreOptions core)
    {
        var dir = core.DataDirectory;
        // A rooted DataDirectory is used as is; otherwise it is combined with the base directory,
        // not the current working directory.
        return Path.IsPathRooted(dir) ? dir : Path.Combine(AppContext.BaseDirectory, dir);
    }

    /// <summary>
    /// Every character outside letters, digits, '-' and '_' becomes '-', so the NodeId cannot break
    /// the quoted filename in Content-Disposition; e.g. "eu west/1" gives "eu-west-1". A null
    /// NodeId gives "node".
    /// </summary>
    private static string Sanitize(string? s) =>
        new((s ?? "node").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray());

    /// <summary>Outside the data directory, so a restore never lands over the running directory.</summary>
    public static string StagingDirectory(string dataDir) =>
        Path.Combine(Path.GetDirectoryName(dataDir.TrimEnd(Path.DirectorySeparatorChar)) ?? Path.GetTempPath(),
            "mapsystem-restore");

    public static string MarkerPath(string dataDir) => Path.Combine(StagingDirectory(dataDir), "restore.pending");

    internal static int Count(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array ? el.GetArrayLength() : 0;
}
