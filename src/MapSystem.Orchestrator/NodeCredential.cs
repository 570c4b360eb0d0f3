namespace MapSystem.Orchestrator;

/// <summary>
/// A node's identity as the cluster stores it. The token itself is never kept in a
/// readable form here: only its SHA-256 hash is persisted, so a leak of the credential
/// store does not give anyone a working token.
/// </summary>
public sealed class NodeCredential
{
    public required string NodeId { get; set; }
    public required string TokenHash { get; set; }
    public DateTimeOffset IssuedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? RevokedUtc { get; set; }
    public string? IssuedTo { get; set; }
    public string? IssuedBy { get; set; }
    public DateTimeOffset? LastSeenUtc { get; set; }

    /// <summary>
    /// Revoking only sets a timestamp and the record stays stored, so replication can refuse to
    /// bring a revoked credential back.
    /// </summary>
    public bool IsActive => RevokedUtc is null;
}
