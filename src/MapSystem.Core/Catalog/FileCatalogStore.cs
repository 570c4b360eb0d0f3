using System.Text.Json;
using System.Text.Json.Nodes;
using MapSystem.Core.Configuration;
using MapSystem.Core.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Core.Catalog;

/// <summary>
/// Loads and saves one JSON file per workspace, named by its id, under the workspaces directory of
/// the data directory.
/// </summary>
public sealed class FileCatalogStore : ICatalogStore
{
    private readonly MapSystemCoreOptions _options;
    private readonly ISecretProtector _secrets;
    private readonly ILogger<FileCatalogStore> _logger;

    /// <summary>
    /// Replaced as a whole list on every load, so it holds only the problems of the most recent
    /// load.
    /// </summary>
    public IReadOnlyList<CatalogLoadProblem> Problems { get; private set; } = [];

    public FileCatalogStore(IOptions<MapSystemCoreOptions> options, ISecretProtector secrets, ILogger<FileCatalogStore> logger)
    {
        _options = options.Value;
        _secrets = secrets;
        _logger = logger;
    }

    private string WorkspacesDir => Path.Combine(_options.DataDirectory, "workspaces");

    /// <summary>
    /// Running count of catalogue files that could not be loaded. The health
    /// endpoint reads this so a bad file cannot hide behind a 200 while layers
    /// silently disappear from every request (which regenerates the file
    /// blank and compounds the loss).
    /// </summary>
    public static int ProblemCount => Volatile.Read(ref _problemCount);
    /// <summary>
    /// Static, so the count is shared by every instance and reflects whichever load finished last.
    /// </summary>
    private static int _problemCount;

    public async Task<IReadOnlyList<Workspace>> LoadAllAsync(CancellationToken ct = default)
    {
        var dir = WorkspacesDir;
        if (!Directory.Exists(dir))
        {
            _logger.LogWarning("Data-directory {Dir} not found; starting with an empty catalog.", dir);
            return [];
        }

        var result = new List<Workspace>();
        var problems = new List<CatalogLoadProblem>();
        // Only top-level *.json files are read, so the .tmp and .yedek files written beside them
        // are never loaded as workspaces.
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var ws = await LoadOneAsync(file, ct);
                // A file whose root is not a JSON object is skipped without being recorded as a
                // problem.
                if (ws is null) continue;
                // Decrypt secrets in memory only; the file keeps the protected blob.
                foreach (var ds in ws.DataStores)
                    ds.ConnectionString = SafeUnprotect(ds.ConnectionString);
                result.Add(ws);
            }
            catch (CatalogSchemaTooNewException ex)
            {
                _logger.LogCritical(ex, "Catalogue file {File} is newer than this build; NOT loaded.", file);
                problems.Add(new CatalogLoadProblem(Path.GetFileName(file), ex.FileVersion, ex.Message));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load workspace file {File}; skipping.", file);
                problems.Add(new CatalogLoadProblem(Path.GetFileName(file), null, ex.Message));
            }
        }
        // Both are set only after the loop finishes, so a cancelled load leaves the previous
        // problems and count in place.
        Problems = problems;
        Volatile.Write(ref _problemCount, problems.Count);

        _logger.LogInformation("Loaded {Count} workspace(s) from {Dir}.", result.Count, dir);
        return result;
    }

    /// <summary>
    /// Reads a workspace file to a node, migrating older schema versions up in
    /// memory. A file that was actually migrated is written back atomically
    /// (temp + move), and the pre-migration original is kept once as
    /// <c>name.v{from}.yedek</c> so the upgrade is always reversible.
    /// </summary>
    private async Task<Workspace?> LoadOneAsync(string file, CancellationToken ct)
    {
        JsonNode? node;
        await using (var fs = File.OpenRead(file))
            node = await JsonNode.ParseAsync(fs, cancellationToken: ct);
        // Arrays, scalars and a literal null are treated as "not a workspace" rather than as an
        // error.
        if (node is not JsonObject doc) return null;

        if (CatalogSchema.MigrateToCurrent(doc, out var from))
        {
            // The backup name carries the source version, e.g. "a.json" migrated from 2 becomes
            // "a.json.v2.yedek", so each source version keeps its own backup.
            var backup = $"{file}.v{from}.yedek";
            try
            {
                // An existing backup is never overwritten, so the first original of that version
                // survives repeated migrations.
                if (!File.Exists(backup)) File.Copy(file, backup);
                var tmp = file + ".tmp";
                await File.WriteAllTextAsync(tmp, doc.ToJsonString(CatalogJson.Options), ct);
                // The write goes to a temp file and is then moved over the original, so a crash
                // mid-write leaves either the old or the new file, never a half-written one.
                File.Move(tmp, file, overwrite: true);
                _logger.LogInformation(
                    "Catalogue file {File} migrated from schema {From} -> {To} (original: {Backup}).",
                    Path.GetFileName(file), from, CatalogSchema.Current, Path.GetFileName(backup));
            }
            catch (Exception ex)
            {
                // Still serve the migrated document; the next save rewrites the
                // file anyway. Losing the backup is not fatal.
                _logger.LogWarning(ex, "Migrated catalogue file {File} could not be written to disk.", file);
            }
        }

        return doc.Deserialize<Workspace>(CatalogJson.Options);
    }

    public async Task SaveWorkspaceAsync(Workspace workspace, CancellationToken ct = default)
    {
        Directory.CreateDirectory(WorkspacesDir);
        // Works on a copy so that encrypting secrets below never changes the caller's in-memory
        // workspace, which keeps plaintext.
        var toSave = Clone(workspace);
        var path = Path.Combine(WorkspacesDir, $"{workspace.Id}.json");

        // Never downgrade a file written by a newer build: a rollback to an
        // older container image must mean "refuse to start", not "silently
        // rewrite with data this build cannot see".
        var onDisk = StoredSchemaVersion(path);
        // Files written by a newer schema are rejected before anything is touched, so the newer
        // file stays intact.
        if (onDisk > CatalogSchema.Current)
            throw new CatalogSchemaTooNewException(onDisk, CatalogSchema.Current);

        toSave.SchemaVersion = CatalogSchema.Current;   // always stamp the current version
        // Read before the write, so these are the blobs of the file being replaced.
        var existingSecrets = ReadStoredSecrets(path);
        foreach (var ds in toSave.DataStores)
        {
            // The caller's snapshot may carry "" because the stored secret was
            // unreadable when it was loaded (key rotation). Keep the blob we
            // already have instead of destroying it. Invariant: losing an
            // encrypted secret must be a loud event, not a silent file rewrite.
            if (string.IsNullOrWhiteSpace(ds.ConnectionString)
                && existingSecrets.TryGetValue(ds.Id, out var previous)
                && !string.IsNullOrWhiteSpace(previous))
            {
                _logger.LogWarning(
                    "Data store {Store} in workspace {Ws} has an unreadable secret; keeping the previously stored value.",
                    ds.Id, workspace.Id);
                ds.ConnectionString = previous;
            }
            else
            {
                // An empty secret with no previous value, or any non-empty secret, is protected
                // and stored as given.
                ds.ConnectionString = _secrets.Protect(ds.ConnectionString);
            }
        }

        var tmp = path + ".tmp";
        await using (var fs = File.Create(tmp))
            await JsonSerializer.SerializeAsync(fs, toSave, CatalogJson.Options, ct);
        // Temp file plus move, as in the load path, so readers never see a partly written file.
        File.Move(tmp, path, overwrite: true);

        _logger.LogInformation("Persisted workspace {Workspace} to {Path}.", workspace.Id, path);
    }

    /// <summary>
    /// The schema version of the file currently on disk; 1 when the file is
    /// absent or unreadable (unreadable files surface through normal load
    /// problems, not through the save guard).
    /// </summary>
    private int StoredSchemaVersion(string path)
    {
        // A missing file counts as version 1, so the first save of a new workspace is never
        // blocked.
        if (!File.Exists(path)) return 1;
        try
        {
            using var fs = File.OpenRead(path);
            return JsonNode.Parse(fs) is JsonObject doc ? CatalogSchema.VersionOf(doc) : 1;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the schema version of {Path}.", path);
            return 1;
        }
    }

    /// <summary>
    /// The on-disk secret values keyed by data-store id, for the read-modify-
    /// write preservation of secrets (see SaveWorkspaceAsync). Empty on a
    /// missing or corrupt file: this is a best-effort safety net.
    /// </summary>
    private Dictionary<string, string> ReadStoredSecrets(string path)
    {
        // Ids are matched ignoring case, so a store id that differs only in case still finds its
        // stored secret.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path)) return map;
        try
        {
            using var fs = File.OpenRead(path);
            var ws = JsonSerializer.Deserialize<Workspace>(fs, CatalogJson.Options);
            if (ws is null) return map;
            // A repeated id keeps the last value read from the file.
            foreach (var ds in ws.DataStores) map[ds.Id] = ds.ConnectionString;   // protected blob
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read previous secrets from {Path}.", path);
        }
        return map;
    }

    /// <summary>
    /// When the Data-Protection key ring no longer holds a usable key for the
    /// stored blob (keys regenerated, or the data-directory moved to a machine
    /// without the original key), a value that already looks like a plain
    /// connection string passes through and anything else becomes empty. A
    /// missing secret must not abort loading the whole catalogue; the data
    /// source simply fails its own connection until the operator re-enters it.
    /// The failure is logged.
    /// </summary>
    private string SafeUnprotect(string value)
    {
        // Null and empty values are returned unchanged without calling the protector.
        if (string.IsNullOrEmpty(value)) return value;
        try
        {
            return _secrets.Unprotect(value);
        }
        catch
        {
            // A raw (never-protected) value is fine to pass through.
            if (value.IndexOfAny([';', '=', '\\', '/', ':']) >= 0) return value;
            _logger.LogWarning(
                "A catalog secret could not be decrypted (Data-Protection key mismatch -- " +
                "keys regenerated or the data-directory moved?). Re-enter the affected " +
                "data source's connection in the UI; the layer will not render until it is reconnected.");
            // Returning empty lets SaveWorkspaceAsync recognise the lost secret and keep the
            // stored blob.
            return string.Empty;
        }
    }

    public Task DeleteWorkspaceAsync(string workspaceId, CancellationToken ct = default)
    {
        var path = Path.Combine(WorkspacesDir, $"{workspaceId}.json");
        // Deleting a workspace that does not exist is a no-op; backups and temp files are left
        // behind.
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private static Workspace Clone(Workspace ws)
    {
        // Deep copy by JSON round trip, so only members the serializer writes survive the copy.
        var json = JsonSerializer.Serialize(ws, CatalogJson.Options);
        return JsonSerializer.Deserialize<Workspace>(json, CatalogJson.Options)!;
    }
}
