/*
 * Resolves the node id when the host starts and, if a cluster authority is enabled, makes sure the
 * node holds a credential. StartAsync gets the id from ClusterIdentity, writes it into the core
 * options and publishes any configured join token. It then validates the stored token, and if
 * there is none or it is refused, it falls back to JoinAsync. JoinAsync retries against the
 * authority directly, or through a peer's HTTP endpoint, until a deadline. On success it saves the
 * token and any reassigned id. Failures go through Deny, which records an authorization problem
 * only when a node token is required.
 */
using System.Net.Http.Json;
using MapSystem.Core.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Orchestrator;

/// <summary>
/// Resolves the node id and makes sure the node has a cluster credential.
/// </summary>
public sealed class ClusterIdentityService : IHostedService
{
    private readonly ClusterIdentity _identity;
    private readonly IClusterAuthority _authority;
    private readonly ClusterOptions _cluster;
    private readonly MapSystemCoreOptions _core;
    private readonly OrchestratorOptions _orchestrator;
    private readonly ILogger<ClusterIdentityService> _logger;

    public ClusterIdentityService(
        ClusterIdentity identity,
        IClusterAuthority authority,
        IOptions<ClusterOptions> cluster,
        IOptions<MapSystemCoreOptions> core,
        IOptions<OrchestratorOptions> orchestrator,
        ILogger<ClusterIdentityService> logger)
    {
        _identity = identity;
        _authority = authority;
        _cluster = cluster.Value;
        _core = core.Value;
        _orchestrator = orchestrator.Value;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var nodeId = _identity.ResolveNodeId(_core.NodeId);
        // Writes the resolved id back into the core options object, so anything reading it from
        // there afterwards gets the resolved id and not the raw configured value.
        _core.NodeId = nodeId;

        if (!_authority.Enabled)
        {
            _logger.LogInformation("Node {NodeId} runs stand-alone; no cluster credential needed.", nodeId);
            return;
        }

        // Publishing is what founds a new cluster, and it is idempotent once one exists:
        // a restarted orchestrator re-publishes the same token and is refused by Redis
        // (SET NX) rather than replacing the invitation everyone else relies on.
        if (!string.IsNullOrWhiteSpace(_cluster.JoinToken))
        {
            try
            {
                // A failure here is only logged and start-up continues to the credential check,
                // for example when RedisClusterAuthority throws because the cluster already holds
                // a different join token.
                await _authority.PublishJoinTokenAsync(_cluster.JoinToken, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Join token could not be published.");
            }
        }

        var stored = _identity.LoadToken(_cluster.NodeToken);
        // LoadToken returns null when neither configuration nor the token file supplies a token. A
        // stored token that is rejected falls through to a join instead of stopping start-up.
        if (stored is { Length: > 0 })
        {
            if (await _authority.ValidateAsync(nodeId, stored, cancellationToken))
            {
                _logger.LogInformation("Node {NodeId} authenticated with its stored credential.", nodeId);
                return;
            }

            _logger.LogWarning("The stored credential of node {NodeId} was rejected (revoked?); trying to re-join.", nodeId);
        }

        await JoinAsync(nodeId, cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task JoinAsync(string nodeId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_cluster.JoinToken))
        {
            Deny("no join token configured (MapSystem:Cluster:JoinToken)");
            return;
        }

        // The retry window is JoinTimeoutSeconds but never less than 5 seconds. A configured 0 or
        // a negative value gives 5 seconds, and 30 gives 30.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Max(5, _cluster.JoinTimeoutSeconds));
        Exception? last = null;

        // Only exceptions are retried, each after a 3 second pause, so a 30 second window allows
        // about ten attempts. An explicit rejection ends the loop at once.
        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            try
            {
                JoinResult result;
                // Without a JoinAddress the node admits itself through the authority, passing its
                // own id as issuedBy. Otherwise a peer orchestrator admits it over HTTP.
                if (string.IsNullOrWhiteSpace(_cluster.JoinAddress))
                {
                    result = await _authority.JoinAsync(nodeId, _cluster.JoinToken, _orchestrator.ResolveNodeAddress(), nodeId, ct);
                }
                else
                {
                    result = await JoinViaPeerAsync(nodeId, ct);
                }

                if (!result.Accepted)
                {
                    Deny(result.Reason ?? "rejected");
                    return;
                }

                // The cluster may return a suffixed id when the requested one belongs to an
                // active, registered node. That id is persisted, so the next start picks it up
                // through ResolveNodeId.
                if (!string.Equals(result.NodeId, nodeId, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning(
                        "Node id {Requested} was already taken; the cluster assigned {Assigned}.",
                        nodeId, result.NodeId);
                    _identity.WriteNodeId(result.NodeId!);
                    _core.NodeId = result.NodeId!;
                }

                _identity.SaveToken(result.Token!);
                // Clears any problem that an earlier Deny recorded.
                _identity.AuthorizationProblem = null;
                _logger.LogInformation("Node {NodeId} joined the cluster and stored its credential in {File}.", _core.NodeId, _identity.TokenFile);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                // Task.Delay throws once the token is cancelled, so cancellation propagates out of
                // StartAsync instead of reaching Deny.
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
        }

        // last stays null only when no attempt ran at all, for example when the token was already
        // cancelled before the first try.
        Deny(last is null ? "the join timed out" : "the join failed: " + last.Message);
    }

    /// <summary>Join through a peer orchestrator instead of Redis directly.</summary>
    private async Task<JoinResult> JoinViaPeerAsync(string nodeId, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var url = _cluster.JoinAddress!.TrimEnd('/') + "/api/cluster/join";

        using var response = await http.PostAsJsonAsync(url, new
        {
            nodeId,
            joinToken = _cluster.JoinToken,
            address = _orchestrator.ResolveNodeAddress(),
            version = NodeAgent.BuildVersion
        }, ct);

        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // A non-success status becomes a rejection carrying the status code and at most 200
            // characters of the body, so JoinAsync denies without retrying.
            return new JoinResult(false, nodeId, null, $"{(int)response.StatusCode}: {Trim(body)}");
        }

        using var doc = System.Text.Json.JsonDocument.Parse(body);
        // A missing or null nodeId in the reply keeps the requested id, while a missing or blank
        // token counts as a rejection.
        var assigned = doc.RootElement.TryGetProperty("nodeId", out var n) ? n.GetString() ?? nodeId : nodeId;
        var token = doc.RootElement.TryGetProperty("token", out var t) ? t.GetString() : null;
        return string.IsNullOrWhiteSpace(token)
            ? new JoinResult(false, assigned, null, "the peer returned no token")
            : new JoinResult(true, assigned, token, null);
    }

    private void Deny(string reason)
    {
        // With RequireNodeToken off, AuthorizationProblem is left untouched, so IsAuthorized is
        // not changed here and only a warning is logged.
        if (_cluster.RequireNodeToken)
        {
            _identity.AuthorizationProblem = reason;
            _logger.LogError(
                "Node {NodeId} has NO cluster credential ({Reason}). It will serve local data but will not register " +
                "in the cluster. Provide a join token and restart.",
                _core.NodeId, reason);
            return;
        }

        _logger.LogWarning("Node {NodeId} has no cluster credential ({Reason}), but authentication is not required by configuration.", _core.NodeId, reason);
    }

    private static string Trim(string body) => body.Length <= 200 ? body : body[..200];
}
