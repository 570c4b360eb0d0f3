namespace MapSystem.Core.Catalog;

/// <summary>
/// Single entity-level change event shared between nodes when a catalog
/// entity has been created, modified, or deleted.
///
/// <para>
/// <see cref="OriginNodeId"/> identifies the publishing node, so log lines
/// on each receiving node can attribute the event back to its source.
/// </para>
///
/// <para>
/// <see cref="Version"/> is a coarse counter, useful for ordering events
/// and for diagnostics.
/// </para>
/// </summary>
public sealed record CatalogChange(
    CatalogChangeKind Kind,
    string WorkspaceId,
    string EntityId,
    string OriginNodeId,
    long Version);
