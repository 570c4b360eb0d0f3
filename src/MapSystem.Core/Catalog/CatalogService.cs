/*
 * Holds the workspace catalog as one immutable snapshot that readers take without locks and
 * writers replace wholesale. Startup loads the local store, merges in shared-cache workspaces
 * whose data stores all have connection strings, pushes usable local ones back, and then
 * subscribes to peer change messages. Each local write takes the in-process semaphore and then the
 * named cluster lock. It builds the workspace, saves it to the store, swaps in a snapshot at
 * version plus one, writes the cache, publishes a change carrying that version and tells the
 * sinks. Peer messages apply the shared copy to the store and snapshot, or reload from the store.
 */
using System.Collections.Immutable;
using System.Text.Json;
using MapSystem.Core.Configuration;
using MapSystem.Core.Domain;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Core.Catalog;

/// <summary>
/// The cluster's catalog: an in-memory snapshot of every workspace, backed by the shared cache
/// and kept consistent across nodes by a version number plus pub/sub, under a distributed lock.
///
/// Reads never block and never touch I/O — they return immutable snapshot data. Writes are
/// serialised locally and cluster-wide, persist to the store first, then update the shared
/// cache and publish the change.
/// </summary>
public sealed class CatalogService : ICatalog, ICatalogWriter, IHostedService
{
    private readonly ICatalogStore _store;
    private readonly ICatalogCache _cache;
    private readonly IDistributedLock _distributedLock;
    private readonly MapSystemCoreOptions _options;
    private readonly ILogger<CatalogService> _logger;
    private readonly IEnumerable<ICatalogChangeSink> _sinks;
    /// <summary>
    /// Single-permit semaphore that serialises the read-modify-write paths that replace the
    /// snapshot: local writes, deletion, reload and applied peer upserts.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Volatile so reader threads see the latest reference a writer published. Each Snapshot is
    /// immutable once built, so a reader holding one sees a version, list and lookup that agree.
    /// </summary>
    private volatile Snapshot _snapshot = Snapshot.Empty;

    public CatalogService(ICatalogStore store, ICatalogCache cache, IDistributedLock distributedLock,
        IOptions<MapSystemCoreOptions> options, ILogger<CatalogService> logger,
        IEnumerable<ICatalogChangeSink>? sinks = null)
    {
        _store = store;
        _cache = cache;
        _distributedLock = distributedLock;
        _options = options.Value;
        _logger = logger;
        // A missing sink collection becomes empty so NotifySinksAsync can iterate without a null
        // check.
        _sinks = sinks ?? [];
    }

    /// <summary>
    /// Calls sinks one at a time in enumeration order. A sink that throws is logged and skipped, so
    /// later sinks still run and the write that triggered it is not failed.
    /// </summary>
    private async Task NotifySinksAsync(CatalogChange change)
    {
        foreach (var sink in _sinks)
        {
            try
            {
                await sink.OnCatalogChangedAsync(change);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Catalog change sink {Sink} failed.", sink.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Publishes a CacheTruncated change stamped with the current version, without bumping it or
    /// touching the snapshot. A peer receiving it only forwards it to its sinks.
    /// </summary>
    public async Task PublishCacheTruncatedAsync(string workspaceId, string layerId, CancellationToken ct = default)
    {
        var change = new CatalogChange(CatalogChangeKind.CacheTruncated, workspaceId, layerId, _options.NodeId, Version);
        await _cache.PublishChangeAsync(change, ct);
    }

    /// <summary>
    /// Grows by one on each snapshot replacement, including reloads, startup and applied peer
    /// changes, not only on local writes.
    /// </summary>
    public long Version => _snapshot.Version;

    // ---------- reads (sync, lock-free) ----------

    public IReadOnlyList<Workspace> Workspaces => _snapshot.Workspaces;

    /// <summary>
    /// Case-insensitive lookup through the snapshot's dictionary; null when the id is absent.
    /// </summary>
    public Workspace? GetWorkspace(string workspaceId) =>
        _snapshot.ByWorkspace.GetValueOrDefault(workspaceId);

    /// <summary>
    /// Returns null when the workspace, the layer or the layer's data store is missing, so a layer
    /// pointing at a removed data store does not resolve.
    /// </summary>
    public ResolvedLayer? ResolveLayer(string workspaceId, string layerId)
    {
        var ws = GetWorkspace(workspaceId);
        var layer = ws?.FindLayer(layerId);
        if (ws is null || layer is null) return null;
        var store = ws.FindDataStore(layer.DataStoreId);
        return store is null ? null : new ResolvedLayer(ws, layer, store);
    }

    /// <summary>
    /// Lazy iterator, so _snapshot is read when enumeration starts, not when the method is called.
    /// It skips workspaces with the protocol disabled, layers that are unpublished or lack the
    /// protocol, and layers whose data store is missing.
    /// </summary>
    public IEnumerable<ResolvedLayer> LayersWithProtocol(ServiceProtocols protocol)
    {
        foreach (var ws in _snapshot.Workspaces)
        {
            if (!ws.IsServiceEnabled(protocol)) continue;
            foreach (var layer in ws.Layers)
            {
                if (layer.Status != LayerStatus.Published || !layer.HasProtocol(protocol)) continue;
                var store = ws.FindDataStore(layer.DataStoreId);
                if (store is not null) yield return new ResolvedLayer(ws, layer, store);
            }
        }
    }

    // ---------- lifecycle: hydrate & subscribe ----------

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Hydrate the local files first.
        var all = (await _store.LoadAllAsync(cancellationToken)).ToList();

        // Then adopt anything from the shared copy that this node lacks locally or holds only
        // with unusable secrets; a usable local workspace is left alone.
        var adopted = 0;
        var healed = 0;
        // Case-insensitive so a cache id that differs only in case from a local id still matches.
        // Null values record ids whose workspace could not be fetched, and the map is reused after
        // the try to decide what to push back.
        var shared = new Dictionary<string, Workspace?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var id in await _cache.ListWorkspaceIdsAsync(cancellationToken))
                shared[id] = await _cache.GetWorkspaceAsync(id, cancellationToken);

            foreach (var (id, remote) in shared)
            {
                // A remote copy that is missing or has a blank connection string is never adopted.
                if (remote is null || !SecretsUsable(remote)) continue;
                var localIndex = all.FindIndex(w => Eq(w.Id, id));
                // A local copy with usable secrets wins even if the remote one differs. For
                // example, local usable plus remote usable keeps the local one, while local blank
                // plus remote usable replaces it.
                if (localIndex >= 0 && SecretsUsable(all[localIndex])) continue;

                // Saved to the store before the in-memory list changes, so the local files hold
                // what the snapshot will show.
                await _store.SaveWorkspaceAsync(remote, cancellationToken);
                // Replaces the local entry in place or appends a new one; both count as adopted.
                if (localIndex >= 0) { all[localIndex] = remote; adopted++; } else { all.Add(remote); adopted++; }
            }
        }
        catch (Exception ex)
        {
            // The shared copy being unreadable must not take a node down: it still serves what
            // it has on disk.
            _logger.LogWarning(ex, "Could not hydrate the catalog from the shared copy; using local files only.");
        }

        // Builds the first real snapshot, version 1 on a fresh service since Empty is 0, before
        // any cache writes below.
        ReplaceAll(all);

        // Finally, publish usable workspaces to the shared copy where it is missing them or
        // holds an unusable version.
        foreach (var ws in all.Where(SecretsUsable))
        {
            // If the cache listing failed partway, the id is absent from shared, so the workspace
            // counts as missing remotely and is pushed.
            var remote = shared.TryGetValue(ws.Id, out var found) ? found : null;
            // A put for a missing remote copy is not counted as healed; only replacing an unusable
            // remote copy is.
            if (remote is null) await _cache.PutWorkspaceAsync(ws, cancellationToken);
            else if (!SecretsUsable(remote)) { await _cache.PutWorkspaceAsync(ws, cancellationToken); healed++; }
        }
        if (healed > 0)
            _logger.LogWarning("Repaired {Count} workspace(s) in the shared copy whose secrets were unreadable.", healed);

        // Subscribing after hydration and seeding means no peer message is applied before the
        // first snapshot exists.
        await _cache.SubscribeAsync(OnPeerChangeAsync, cancellationToken);
        _logger.LogInformation("Catalog ready: {Count} workspace(s) ({Adopted} adopted from peers), version {Version}.",
            all.Count, adopted, Version);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>True when every data store has a connection string, or there are no data stores at all.</summary>
    private static bool SecretsUsable(Workspace ws) => ws.DataStores.Count == 0 ||
        ws.DataStores.All(s => !string.IsNullOrWhiteSpace(s.ConnectionString));

    /// <summary>
    /// Handler for messages from the cache subscription. It uses no cancellation token and catches
    /// every exception, so a failing message is logged instead of escaping into the subscriber.
    /// </summary>
    private async Task OnPeerChangeAsync(CatalogChange change)
    {
        var ct = CancellationToken.None;
        try
        {
            // A peer has told us our view is out of date. Apply it to the local files before
            // advancing the version.
            if (change.Kind == CatalogChangeKind.CacheTruncated)
            {
                // Cache backing state changed — just notify sinks.
                await NotifySinksAsync(change);
            }
            else if (change.Kind == CatalogChangeKind.WorkspaceDeleted)
            {
                // Removes the workspace from the store and cache, then rebuilds the snapshot from
                // the store through ReloadAsync, which takes the write lock itself.
                await _store.DeleteWorkspaceAsync(change.WorkspaceId, ct);
                await _cache.RemoveWorkspaceAsync(change.WorkspaceId, ct);
                await ReloadAsync(ct);
                _logger.LogInformation("Applied peer deletion of workspace {Ws}; now at version {Version}.",
                    change.WorkspaceId, Version);
            }
            else
            {
                // The workspace content is read back from the cache, since the message itself
                // carries only kind, ids, node and version.
                var shared = await _cache.GetWorkspaceAsync(change.WorkspaceId, ct);
                if (shared is not null)
                {
                    await _store.SaveWorkspaceAsync(shared, ct);
                    // Swaps in the shared workspace by id against the current snapshot under the
                    // write lock; this path does not take the cluster lock.
                    await _writeLock.WaitAsync(ct);
                    try
                    {
                        // The filter runs on _snapshot read inside the lock, so a concurrent local
                        // write is not lost. The shared copy is appended and ends up last in
                        // Workspaces.
                        var ws = _snapshot.Workspaces.Where(w => !Eq(w.Id, shared.Id)).ToList();
                        ws.Add(shared);
                        ReplaceAll(ws);
                    }
                    finally { _writeLock.Release(); }
                    await NotifySinksAsync(change);
                    _logger.LogInformation("Applied peer change {Kind} for workspace {Ws} from the shared copy; now at version {Version}.",
                        change.Kind, change.WorkspaceId, Version);
                }
                else
                {
                    _logger.LogWarning("Peer change {Kind} for workspace {Ws}: shared copy unavailable, reloading local files.",
                        change.Kind, change.WorkspaceId);
                    // Falls back to a full reload from the store, which keeps whatever the local
                    // files hold for that workspace.
                    await ReloadAsync(ct);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply peer change {Kind} for workspace {Ws}.", change.Kind, change.WorkspaceId);
        }
    }

    // ---------- writes (serialised, cluster-locked) ----------

    public Task UpsertWorkspaceAsync(Workspace workspace, CancellationToken ct = default) =>
        WriteAsync(workspace, CatalogChangeKind.WorkspaceUpserted, workspace.Id, list =>
        {
            // RemoveAll then Add makes the upsert idempotent by case-insensitive id and moves the
            // workspace to the end of the list.
            list.RemoveAll(w => Eq(w.Id, workspace.Id));
            list.Add(workspace);
        });

    public Task UpsertLayerAsync(string workspaceId, LayerConfig layer, CancellationToken ct = default) =>
        MutateWorkspaceAsync(workspaceId, CatalogChangeKind.LayerUpserted, layer.Id, ws =>
        {
            ws.Layers.RemoveAll(l => Eq(l.Id, layer.Id));
            ws.Layers.Add(layer);
        });

    public Task UpsertDataStoreAsync(string workspaceId, DataStoreConfig store, CancellationToken ct = default) =>
        MutateWorkspaceAsync(workspaceId, CatalogChangeKind.DataStoreUpserted, store.Id, ws =>
        {
            ws.DataStores.RemoveAll(d => Eq(d.Id, store.Id));
            ws.DataStores.Add(store);
        });

    public Task UpsertStyleAsync(string workspaceId, StyleConfig style, CancellationToken ct = default) =>
        MutateWorkspaceAsync(workspaceId, CatalogChangeKind.StyleUpserted, style.Id, ws =>
        {
            ws.Styles.RemoveAll(s => Eq(s.Id, style.Id));
            ws.Styles.Add(style);
        });

    public Task UpsertLayerGroupAsync(string workspaceId, LayerGroup group, CancellationToken ct = default) =>
        MutateWorkspaceAsync(workspaceId, CatalogChangeKind.LayerGroupUpserted, group.Id, ws =>
        {
            ws.LayerGroups.RemoveAll(g => Eq(g.Id, group.Id));
            ws.LayerGroups.Add(group);
        });

    public Task DeleteLayerGroupAsync(string workspaceId, string groupId, CancellationToken ct = default) =>
        MutateWorkspaceAsync(workspaceId, CatalogChangeKind.LayerGroupDeleted, groupId, ws =>
            ws.LayerGroups.RemoveAll(g => Eq(g.Id, groupId)));

    /// <summary>
    /// Replaces the snapshot with whatever the store holds and discards in-memory state. Nothing is
    /// written to the cache or published, but the version still increments.
    /// </summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            var all = await _store.LoadAllAsync(ct);
            ReplaceAll(all);
            _logger.LogInformation("Catalog reloaded from store: {Count} workspace(s), version {Version}.", all.Count, Version);
        }
        finally { _writeLock.Release(); }
    }

    public Task DeleteLayerAsync(string workspaceId, string layerId, CancellationToken ct = default) =>
        MutateWorkspaceAsync(workspaceId, CatalogChangeKind.LayerDeleted, layerId, ws =>
            ws.Layers.RemoveAll(l => Eq(l.Id, layerId)));

    public Task DeleteDataStoreAsync(string workspaceId, string dataStoreId, CancellationToken ct = default) =>
        MutateWorkspaceAsync(workspaceId, CatalogChangeKind.DataStoreDeleted, dataStoreId, ws =>
        {
            // Layers referencing the data store are removed first, so no remaining layer points at
            // a missing store.
            ws.Layers.RemoveAll(l => Eq(l.DataStoreId, dataStoreId)); // cascade
            ws.DataStores.RemoveAll(d => Eq(d.Id, dataStoreId));
        });

    public Task DeleteStyleAsync(string workspaceId, string styleId, CancellationToken ct = default) =>
        MutateWorkspaceAsync(workspaceId, CatalogChangeKind.StyleDeleted, styleId, ws =>
        {
            ws.Styles.RemoveAll(s => Eq(s.Id, styleId));
            foreach (var l in ws.Layers)
            {
                // The ?? "" lets a null default style compare without throwing. A matching default
                // is cleared and the id is stripped from every layer's StyleIds.
                if (Eq(l.DefaultStyleId ?? "", styleId)) l.DefaultStyleId = null;
                l.StyleIds.RemoveAll(id => Eq(id, styleId));
            }
        });

    /// <summary>
    /// Uses the same lock order as WriteAsync, local semaphore then cluster lock. The published
    /// change uses the workspace id as both workspace id and entity id.
    /// </summary>
    public async Task DeleteWorkspaceAsync(string workspaceId, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            // Waits up to 10 seconds for a lock held with a 30-second TTL. A null handle means the
            // wait expired and becomes a TimeoutException, and finally still releases the
            // semaphore.
            await using var clusterLock = await _distributedLock.AcquireAsync(
                "catalog-write", TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10))
                ?? throw new TimeoutException("Could not acquire the cluster catalog-write lock.");
            await _store.DeleteWorkspaceAsync(workspaceId, ct);
            await _cache.RemoveWorkspaceAsync(workspaceId, ct);
            var list = _snapshot.Workspaces.Where(w => !Eq(w.Id, workspaceId)).ToList();
            _snapshot = Snapshot.From(list, _snapshot.Version + 1);
            await _cache.PublishChangeAsync(new CatalogChange(CatalogChangeKind.WorkspaceDeleted,
                workspaceId, workspaceId, _options.NodeId, _snapshot.Version));
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Runs a per-workspace edit inside the locks: it clones the current workspace, applies mutate
    /// to the clone, saves it and swaps it into the list. The live snapshot's workspace is never
    /// edited in place. A missing workspace throws after both locks are held and before anything is
    /// saved.
    /// </summary>
    private async Task MutateWorkspaceAsync(string workspaceId, CatalogChangeKind kind,
        string entityId, Action<Workspace> mutate)
    {
        // Looked up once the locks are held, so the copy is built from the latest snapshot.
        Workspace? copy = null;
        await WriteAsync(() =>
        {
            var ws = GetWorkspace(workspaceId) ?? throw new InvalidOperationException($"Workspace '{workspaceId}' not found.");
            copy = Clone(ws);
            mutate(copy);
            return copy;
        }, kind, entityId, list =>
        {
            list.RemoveAll(w => Eq(w.Id, workspaceId));
            // copy is set here because WriteAsync calls build before it calls mutate.
            list.Add(copy!);
        });
    }

    private Task WriteAsync(Workspace workspace, CatalogChangeKind kind, string entityId,
        Action<List<Workspace>> mutate) =>
        WriteAsync(() => workspace, kind, entityId, mutate);

    /// <summary>
    /// Takes the local semaphore first, so each node sends at most one writer to contend for the
    /// cluster lock. If the store save throws, the snapshot and cache are unchanged. If a later
    /// cache step throws, the snapshot has already moved on.
    /// </summary>
    private async Task WriteAsync(Func<Workspace> build, CatalogChangeKind kind, string entityId,
        Action<List<Workspace>> mutate)
    {
        await _writeLock.WaitAsync();
        try
        {
            await using var clusterLock = await _distributedLock.AcquireAsync(
                "catalog-write", TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10))
                ?? throw new TimeoutException("Could not acquire the cluster catalog-write lock.");

            var workspace = build();

            await _store.SaveWorkspaceAsync(workspace);

            var list = _snapshot.Workspaces.ToList();
            mutate(list);
            // For example, at version 7 the new snapshot is 8 and the published change carries 8.
            _snapshot = Snapshot.From(list, _snapshot.Version + 1);

            await _cache.PutWorkspaceAsync(workspace);
            var change = new CatalogChange(kind, workspace.Id, entityId, _options.NodeId, _snapshot.Version);
            await _cache.PublishChangeAsync(change);
            await NotifySinksAsync(change);
        }
        finally { _writeLock.Release(); }
    }

    private void ReplaceAll(IReadOnlyList<Workspace> workspaces)
    {
        // Copies the input so later changes to the caller's list cannot reach the snapshot.
        _snapshot = Snapshot.From(workspaces.ToList(), _snapshot.Version + 1);
    }

    /// <summary>
    /// Every id comparison here is ordinal and case-insensitive, matching the snapshot dictionary's
    /// comparer.
    /// </summary>
    private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Deep copy by JSON round trip with the catalog's serializer options, so edits on the copy
    /// cannot reach the live workspace. Anything those options do not serialize is absent from the
    /// copy.
    /// </summary>
    private static Workspace Clone(Workspace ws) =>
        JsonSerializer.Deserialize<Workspace>(JsonSerializer.Serialize(ws, CatalogJson.Options), CatalogJson.Options)!;

    /// <summary>
    /// Version, ordered list and lookup are published together as one reference, so they never
    /// disagree.
    /// </summary>
    private sealed class Snapshot
    {
        public required long Version { get; init; }
        public required ImmutableList<Workspace> Workspaces { get; init; }
        public required ImmutableDictionary<string, Workspace> ByWorkspace { get; init; }

        /// <summary>
        /// Version 0 with no workspaces, in place until the first ReplaceAll.
        /// </summary>
        public static readonly Snapshot Empty = new()
        {
            Version = 0,
            Workspaces = ImmutableList<Workspace>.Empty,
            ByWorkspace = ImmutableDictionary.Create<string, Workspace>(StringComparer.OrdinalIgnoreCase),
        };

        /// <summary>
        /// ToImmutableDictionary throws ArgumentException when two workspaces share an id differing
        /// only by case; the assignment then never happens and the old snapshot stays.
        /// </summary>
        public static Snapshot From(List<Workspace> workspaces, long version) => new()
        {
            Version = version,
            Workspaces = workspaces.ToImmutableList(),
            ByWorkspace = workspaces.ToImmutableDictionary(w => w.Id, StringComparer.OrdinalIgnoreCase),
        };
    }
}

public static class CatalogServingExtensions
{
    /// <summary>Resolves a layer and returns null unless it is servable over a given protocol.</summary>
    public static ResolvedLayer? ResolveServable(this ICatalog catalog, string workspaceId, string layerId, ServiceProtocols protocol)
    {
        // Returns null when the layer does not resolve or IsServable rejects the protocol.
        var r = catalog.ResolveLayer(workspaceId, layerId);
        return r is not null && r.IsServable(protocol) ? r : null;
    }
}
