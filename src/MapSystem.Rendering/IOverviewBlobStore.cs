namespace MapSystem.Rendering;

/// <summary>Cross-process storage for overview snapshots, keyed and stamped so that restarting a
/// process does not drop rendered point overviews.</summary>
public interface IOverviewBlobStore
{
    /// <summary>Returns the snapshot or null if not present OR stale (stamp mismatch).</summary>
    Task<OverviewBlob?> LoadAsync(string key, long stamp, CancellationToken ct);
    /// <summary>
    /// The stamp is stored with the data, so a later LoadAsync with a different stamp treats the
    /// snapshot as stale and returns null.
    /// </summary>
    Task SaveAsync(string key, long stamp, byte[] data, DateTime builtUtc, CancellationToken ct);
}
