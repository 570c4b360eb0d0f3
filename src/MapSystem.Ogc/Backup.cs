namespace MapSystem.Ogc;

/// <summary>
/// Describes a backup archive of a node's configuration: its file, size, entry count, which sections
/// it holds (key ring, catalog, users, node token, cache) and the workspaces inside it.
/// </summary>
public sealed record BackupManifest(
    string FileName,
    long Size,
    int Entries,
    bool HasKeyRing,
    bool HasCatalog,
    bool HasUsers,
    bool HasNodeToken,
    bool IncludesCache,
    IReadOnlyList<WorkspaceSummary> Workspaces);

/// <summary>One workspace as it appears in a backup manifest.</summary>
public sealed record WorkspaceSummary(string Id, int Layers, int Styles, int DataStores);

/// <summary>Backup endpoint settings (<c>MapSystem:Backup</c>).</summary>
public sealed class BackupOptions
{
    /// <summary>
    /// Bound as a nested configuration section, where the colon separates levels. The switch is
    /// read from MapSystem:Backup:ApiEnabled, and a missing section keeps the default.
    /// </summary>
    public const string SectionName = "MapSystem:Backup";

    /// <summary>
    /// Whether the admin API exposes backup and restore. On by default.
    /// </summary>
    public bool ApiEnabled { get; set; } = true;
}
