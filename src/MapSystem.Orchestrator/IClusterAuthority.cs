namespace MapSystem.Orchestrator;

/// <summary>
/// Who belongs to the cluster, and with which credential. When Enabled is false, callers should
/// not rely on join, validation or credential state.
/// </summary>
public interface IClusterAuthority
{
    /// <summary>True when there is a cluster to be authorized by (a Redis endpoint exists).</summary>
    bool Enabled { get; }

    /// <summary>Publish the join token as the cluster's invitation.</summary>
    Task PublishJoinTokenAsync(string joinToken, CancellationToken ct = default);

    /// <summary>True while the cluster has no invitation, i.e. nobody can be admitted with a join token.</summary>
    Task<bool> IsBootstrapPendingAsync(CancellationToken ct = default);

    /// <summary>
    /// Admit a node. The cluster assigns (or confirms) <c>NodeId</c> and returns the token
    /// that node must present afterwards. A node already known under that id gets a
    /// corrected id rather than silently taking over someone else's identity.
    /// </summary>
    Task<JoinResult> JoinAsync(string requestedNodeId, string joinToken, string? address, string? issuedBy, CancellationToken ct = default);

    /// <summary>True when the pair matches an active credential.</summary>
    Task<bool> ValidateAsync(string nodeId, string token, CancellationToken ct = default);

    /// <summary>
    /// Every stored credential, revoked ones included.
    /// </summary>
    Task<IReadOnlyList<NodeCredential>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Marks the credential revoked but keeps its record; false when there is no active credential
    /// under that id.
    /// </summary>
    Task<bool> RevokeAsync(string nodeId, CancellationToken ct = default);
    /// <summary>
    /// Deletes the record outright, so nothing remembers a revocation; false when nothing was
    /// deleted.
    /// </summary>
    Task<bool> ForgetAsync(string nodeId, CancellationToken ct = default);
}

/// <summary>
/// Outcome of <see cref="IClusterAuthority.JoinAsync"/>. <c>NodeId</c> is carried back
/// because the cluster may have to assign a different id than the one that was asked for.
/// </summary>
public readonly record struct JoinResult(bool Accepted, string? NodeId, string? Token, string? Reason);
