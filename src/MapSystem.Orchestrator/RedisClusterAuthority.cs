using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MapSystem.Core.Configuration;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace MapSystem.Orchestrator;

/// <summary>
/// Cluster authorization backed by Redis, the one component every ASTER and Core node
/// already talks to.
///
/// Credentials are stored under <c>{prefix}:cluster:cred:{nodeId}</c> as a
/// <see cref="NodeCredential"/> JSON document, and the join token under
/// <c>{prefix}:cluster:jointoken</c>. Only the token's SHA-256 hash is persisted: a
/// credential store dump is not a working join token.
/// </summary>
public sealed class RedisClusterAuthority : IClusterAuthority
{
    private readonly IConnectionMultiplexer _redis;
    private readonly string _prefix;

    public RedisClusterAuthority(IConnectionMultiplexer redis, IOptions<MapSystemCoreOptions> options)
    {
        _redis = redis;
        _prefix = options.Value.RedisKeyPrefix;
    }

    public bool Enabled => true;

    private string JoinKey => _prefix + ":cluster:jointoken";
    private string CredKey(string nodeId) => $"{_prefix}:cluster:cred:{nodeId}";
    private string CredPattern => $"{_prefix}:cluster:cred:*";

    public async Task PublishJoinTokenAsync(string joinToken, CancellationToken ct = default)
    {
        // A blank token never becomes the invitation; with nothing stored the cluster stays
        // bootstrap-pending.
        if (string.IsNullOrWhiteSpace(joinToken))
        {
            return;
        }

        var db = _redis.GetDatabase();
        var hash = Hash(joinToken);
        // SET NX lets the first publisher win; republishing the same token lands below and passes
        // without writing.
        if (!await db.StringSetAsync(JoinKey, hash, when: When.NotExists))
        {
            // The cluster already has an invitation. Accepting a different one quietly
            // would mean two orchestrators racing to set it, with every node in between
            // rejected depending on which won. Refusing is the loud failure this needs.
            var existing = await db.StringGetAsync(JoinKey);
            // A key deleted between the two calls is tolerated; only a differing stored hash
            // throws.
            if (existing.HasValue && !FixedTimeEquals(existing.ToString(), hash))
            {
                throw new InvalidOperationException(
                    "This cluster was bootstrapped with a different join token. " +
                    "Use the original token, or clear the cluster's credential store to start over.");
            }
        }
    }

    public async Task<bool> IsBootstrapPendingAsync(CancellationToken ct = default)
        => !await _redis.GetDatabase().KeyExistsAsync(JoinKey);

    public async Task<JoinResult> JoinAsync(string requestedNodeId, string joinToken, string? address, string? issuedBy, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var hash = await db.StringGetAsync(JoinKey);
        if (!hash.HasValue)
        {
            return new JoinResult(false, requestedNodeId, null, "This cluster has no join token yet: start the first node with MapSystem:Cluster:JoinToken.");
        }

        // Hashes are compared, not raw tokens; both are 64 hex characters, so the fixed-time
        // compare sees equal lengths.
        if (string.IsNullOrWhiteSpace(joinToken) || !FixedTimeEquals(hash.ToString(), Hash(joinToken)))
        {
            return new JoinResult(false, requestedNodeId, null, "Invalid join token.");
        }

        // Sanitized before any key is built, e.g. "Web 01" and "web-01" both become "web-01".
        var nodeId = Sanitize(requestedNodeId);

        // An id that is held by an active credential of a registered node must not be
        // handed over. Two real machines with the same hostname would otherwise silently
        // become one node and overwrite each other's credential every time either restarts.
        var existing = await ReadAsync(db, nodeId);
        // A revoked credential, or an active one whose node key is gone, is overwritten below and
        // the same id is handed back.
        if (existing is not null && existing.IsActive && await db.KeyExistsAsync($"{_prefix}:node:{nodeId}"))
        {
            // Two random bytes give four hex digits, e.g. "web-01-3fa2"; the loop retries while
            // that id holds an active credential.
            var suffixed = $"{nodeId}-{RandomSuffix()}";
            while ((await ReadAsync(db, suffixed)) is { IsActive: true })
            {
                suffixed = $"{nodeId}-{RandomSuffix()}";
            }

            nodeId = suffixed;
        }

        // A new token on every join; the old token for this id stops validating once its hash is
        // replaced.
        var token = NewToken();
        var credential = new NodeCredential
        {
            NodeId = nodeId,
            TokenHash = Hash(token),
            IssuedUtc = DateTimeOffset.UtcNow,
            IssuedTo = address,
            IssuedBy = issuedBy
        };

        // Only the hash is stored; the plain token exists only in the returned result.
        await db.StringSetAsync(CredKey(nodeId), JsonSerializer.Serialize(credential));
        return new JoinResult(true, nodeId, token, null);
    }

    public async Task<bool> ValidateAsync(string nodeId, string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(nodeId) || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var db = _redis.GetDatabase();
        var credential = await ReadAsync(db, nodeId);
        if (credential is null || !credential.IsActive)
        {
            return false;
        }

        if (!FixedTimeEquals(credential.TokenHash, Hash(token)))
        {
            return false;
        }

        // Liveness for operators. Best-effort: a node that authenticated is fine even if
        // this write loses a race with a concurrent re-registration.
        try
        {
            var key = CredKey(nodeId);
            var current = await db.StringGetAsync(key);
            var latest = current.HasValue ? JsonSerializer.Deserialize<NodeCredential>(current.ToString()) : null;
            if (latest is not null && latest.IsActive && FixedTimeEquals(latest.TokenHash, credential.TokenHash))
            {
                latest.LastSeenUtc = DateTimeOffset.UtcNow;
                var tran = db.CreateTransaction();
                tran.AddCondition(Condition.StringEqual(key, current));
                _ = tran.StringSetAsync(key, JsonSerializer.Serialize(latest));
                await tran.ExecuteAsync();
            }
        }
        catch
        {
        }

        return true;
    }

    // Credentials are read from the first connected primary.
    public async Task<IReadOnlyList<NodeCredential>> ListAsync(CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var result = new List<NodeCredential>();
        foreach (var endPoint in _redis.GetEndPoints())
        {
            var server = _redis.GetServer(endPoint);
            // Replicas hold the same keys; skipping them and breaking after the first primary
            // lists each credential once.
            if (!server.IsConnected || server.IsReplica)
            {
                continue;
            }

            // Keys pages through the keyspace 250 at a time rather than in one blocking call.
            foreach (var key in server.Keys(pattern: CredPattern, pageSize: 250))
            {
                var value = await db.StringGetAsync(key);
                // A key deleted between the scan and the read is skipped.
                if (!value.HasValue)
                {
                    continue;
                }

                // A malformed record is left out instead of failing the whole listing.
                try
                {
                    var credential = JsonSerializer.Deserialize<NodeCredential>(value.ToString());
                    if (credential is not null)
                    {
                        result.Add(credential);
                    }
                }
                catch (JsonException)
                {
                }
            }

            break;
        }

        // Sorted so the operator listing does not depend on scan order.
        return result.OrderBy(c => c.NodeId, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<bool> RevokeAsync(string nodeId, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var credential = await ReadAsync(db, nodeId);
        // Revoking twice returns false and keeps the first revocation timestamp.
        if (credential is null || !credential.IsActive)
        {
            return false;
        }

        credential.RevokedUtc = DateTimeOffset.UtcNow;
        await db.StringSetAsync(CredKey(nodeId), JsonSerializer.Serialize(credential));

        // Take the node out of the discovery list too.
        await db.KeyDeleteAsync($"{_prefix}:node:{nodeId}");
        return true;
    }

    /// <summary>
    /// Deletes the record, revoked or not; unlike RevokeAsync it leaves the node's discovery key in
    /// place.
    /// </summary>
    public async Task<bool> ForgetAsync(string nodeId, CancellationToken ct = default)
        => await _redis.GetDatabase().KeyDeleteAsync(CredKey(nodeId));

    /// <summary>
    /// Raw credential record, as stored, for handing to another orchestrator node.
    /// </summary>
    public async Task<NodeCredential?> ReadCredentialAsync(string nodeId, CancellationToken ct = default)
        => await ReadAsync(_redis.GetDatabase(), nodeId);

    /// <summary>Install a credential exactly as another orchestrator node wrote it.</summary>
    public async Task ReplicateCredentialAsync(NodeCredential credential, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var existing = await ReadAsync(db, credential.NodeId);
        // Replication never reactivates a revoked id: an incoming active copy is dropped, so
        // revocation wins over stale copies.
        if (existing is not null && existing.RevokedUtc is not null && credential.RevokedUtc is null)
        {
            return;
        }

        // Otherwise the incoming record replaces the local one wholesale, LastSeenUtc included.
        await db.StringSetAsync(CredKey(credential.NodeId), JsonSerializer.Serialize(credential));
    }

    /// <summary>
    /// Install a join-token hash issued by another orchestrator node. First writer wins,
    /// matching <see cref="PublishJoinTokenAsync"/>.
    /// </summary>
    public async Task ReplicateJoinTokenHashAsync(string hash, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(hash))
        {
            return;
        }

        // Takes an already-hashed value; on conflict the existing hash is kept and, unlike
        // PublishJoinTokenAsync, nothing is thrown.
        await _redis.GetDatabase().StringSetAsync(JoinKey, hash, when: When.NotExists);
    }

    private async Task<NodeCredential?> ReadAsync(IDatabase db, string nodeId)
    {
        var value = await db.StringGetAsync(CredKey(nodeId));
        if (!value.HasValue)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<NodeCredential>(value.ToString());
        }
        catch (JsonException)
        {
            // An unparseable record reads as absent: JoinAsync reissues the id and ValidateAsync
            // rejects.
            return null;
        }
    }

    /// <summary>
    /// 32 random bytes, hex-encoded: 256 bits, far beyond anything brute-forceable over
    /// HTTP, and short enough to paste into an environment variable.
    /// </summary>
    public static string NewToken()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Always 64 lowercase hex characters, so stored and freshly computed hashes compare byte for
    /// byte.
    /// </summary>
    public static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private static bool FixedTimeEquals(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>
    /// 16 bits: 65,536 possible suffixes, backed by the retry loop in JoinAsync.
    /// </summary>
    private static string RandomSuffix()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(2)).ToLowerInvariant();

    /// <summary>
    /// Node ids end up inside Redis key paths, so only a safe alphabet survives.
    /// </summary>
    public static string Sanitize(string? id)
    {
        var raw = (id ?? "").Trim().ToLowerInvariant();
        // E.g. " My_Host.local " becomes "my_host-local"; leading and trailing dashes are trimmed,
        // so "--a--" becomes "a".
        var clean = new string(raw.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray()).Trim('-');
        // An id of only symbols or whitespace falls back to "node".
        return string.IsNullOrEmpty(clean) ? "node" : clean;
    }
}
