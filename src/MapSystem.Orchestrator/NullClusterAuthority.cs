namespace MapSystem.Orchestrator;

/// <summary>
/// Used when there is no cluster to protect: a stand-alone orchestrator on the
/// in-process bus (no Redis configured). Nothing here can be joined or inspected, so
/// admitting a node in that configuration fails loudly instead of pretending.
/// </summary>
public sealed class NullClusterAuthority : IClusterAuthority
{
    /// <summary>
    /// With this false, ClusterIdentityService stops before publishing, loading a token or joining.
    /// </summary>
    public bool Enabled => false;

    public Task PublishJoinTokenAsync(string joinToken, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Nothing is pending because there is no invitation to wait for.
    /// </summary>
    public Task<bool> IsBootstrapPendingAsync(CancellationToken ct = default) => Task.FromResult(false);
    public Task<JoinResult> JoinAsync(string requestedNodeId, string joinToken, string? address, string? issuedBy, CancellationToken ct = default)
        => Task.FromResult(new JoinResult(false, requestedNodeId, null, "This node runs stand-alone (no Redis), so it cannot admit other nodes."));
    /// <summary>
    /// Every pair validates: with no cluster there is no credential to check against, so a
    /// stand-alone node is never rejected.
    /// </summary>
    public Task<bool> ValidateAsync(string nodeId, string token, CancellationToken ct = default) => Task.FromResult(true);
    public Task<IReadOnlyList<NodeCredential>> ListAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<NodeCredential>>(Array.Empty<NodeCredential>());
    public Task<bool> RevokeAsync(string nodeId, CancellationToken ct = default) => Task.FromResult(false);
    public Task<bool> ForgetAsync(string nodeId, CancellationToken ct = default) => Task.FromResult(false);
}
