using Microsoft.Extensions.Logging;

namespace MapSystem.Orchestrator;

/// <summary>
/// A node's own identity and credential, as far as this process is concerned.
///
/// A node id on its own, taken from configuration or the machine hostname, is trivially
/// impersonated: anyone who knows a node's hostname could register under it and replace
/// it. The credential is what nodes carry in addition, so a hostname alone no longer
/// buys any of that.
/// </summary>
public sealed class ClusterIdentity
{
    private readonly string _dataDir;
    private readonly ILogger _logger;

    public ClusterIdentity(string dataDirectory, ILogger logger)
    {
        _dataDir = dataDirectory;
        _logger = logger;
    }

    /// <summary>The id this node is using. Filled once the cluster has assigned it.</summary>
    public string NodeId { get; private set; } = "";

    /// <summary>The credential, once one has been obtained or loaded.</summary>
    public string? Token { get; private set; }

    /// <summary>Why this node has no valid cluster identity, for the operators view and the worker log.</summary>
    public string? AuthorizationProblem { get; internal set; }

    /// <summary>
    /// Starts authorized; Deny sets a problem when a token is required and a successful join clears
    /// it.
    /// </summary>
    public bool IsAuthorized => AuthorizationProblem is null;

    public string IdFile => Path.Combine(_dataDir, "node-id");
    public string TokenFile => Path.Combine(_dataDir, "node.token");

    /// <summary>
    /// Resolve the id this node will use, preferring (in order) the configured one, the
    /// one persisted by a previous run, and finally the hostname.
    /// </summary>
    public string ResolveNodeId(string? configured)
    {
        // Created up front so WriteNodeId below can persist the hostname-derived id.
        Directory.CreateDirectory(_dataDir);

        // An id equal to the hostname counts as unset, so a cluster-assigned id like "web-01-3fa2"
        // survives restarts instead of reverting.
        if (!string.IsNullOrWhiteSpace(configured) && !IsMachineNameDefault(configured))
        {
            NodeId = RedisClusterAuthority.Sanitize(configured);
            // An id the cluster derived from the configured one in a previous run (the configured
            // id plus a four-hex-digit suffix, e.g. "web-01-3fa2") takes its place.
            var assigned = File.Exists(IdFile) ? File.ReadAllText(IdFile).Trim() : "";
            if (assigned.Length == NodeId.Length + 5 && assigned.StartsWith(NodeId + "-", StringComparison.Ordinal)
                && assigned[^4..].All(char.IsAsciiHexDigitLower))
                NodeId = assigned;
            return NodeId;
        }

        if (File.Exists(IdFile))
        {
            var persisted = File.ReadAllText(IdFile).Trim();
            if (!string.IsNullOrWhiteSpace(persisted))
            {
                // Files written by WriteNodeId already hold a sanitized id.
                NodeId = persisted;
                return NodeId;
            }
        }

        // Reached with configured empty or equal to the hostname; a whitespace-only value
        // sanitizes to "node".
        NodeId = RedisClusterAuthority.Sanitize(configured ?? Environment.MachineName);
        WriteNodeId(NodeId);
        return NodeId;
    }

    /// <summary>Used once the cluster has assigned (or corrected) the id.</summary>
    public void WriteNodeId(string nodeId)
    {
        NodeId = RedisClusterAuthority.Sanitize(nodeId);
        try
        {
            // A failed write is only logged: the id holds for this run, but the next start may
            // resolve a different one.
            File.WriteAllText(IdFile, NodeId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist the node id to {File}.", IdFile);
        }
    }

    /// <summary>
    /// The token: an explicit configuration value wins, then the file left by a previous
    /// join. Returns null when the node has never been admitted.
    /// </summary>
    public string? LoadToken(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // A configured token is used as given and never written to the token file.
            Token = configured.Trim();
            return Token;
        }

        if (File.Exists(TokenFile))
        {
            var persisted = File.ReadAllText(TokenFile).Trim();
            if (!string.IsNullOrWhiteSpace(persisted))
            {
                Token = persisted;
                return Token;
            }
        }

        return null;
    }

    public void SaveToken(string token)
    {
        Token = token;
        try
        {
            Directory.CreateDirectory(_dataDir);
            File.WriteAllText(TokenFile, token);
            if (!OperatingSystem.IsWindows())
            {
                // Owner read/write only on Unix; on Windows the file keeps its default
                // permissions.
                File.SetUnixFileMode(TokenFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not store the node token in {File}; the node would re-join on every start.", TokenFile);
        }
    }

    /// <summary>
    /// A configured id equal to the hostname counts as not configured.
    /// </summary>
    private static bool IsMachineNameDefault(string value)
        => string.Equals(value, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
}
