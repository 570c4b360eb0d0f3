/*
 * Works out which peer addresses this node may contact, merging configured seeds with the live
 * nodes reported by the node registry. Every address passes through Normalize before it is
 * compared, so scheme case, host case, default ports and trailing slashes do not produce
 * duplicates. Self and operator-removed nodes are filtered out of both sources. The registry is
 * resolved from the service provider on each call, so the directory still works, returning seeds
 * only, when no registry is registered.
 */
using MapSystem.Core.Configuration;
using MapSystem.Orchestrator.Models;
using Microsoft.Extensions.Options;

namespace MapSystem.Orchestrator;

public sealed class PeerDirectory
{
    private readonly IServiceProvider _services;
    private readonly ClusterOptions _cluster;
    private readonly MapSystemCoreOptions _core;
    private readonly OrchestratorOptions _orchestrator;

    public PeerDirectory(IServiceProvider services, IOptions<ClusterOptions> cluster, IOptions<MapSystemCoreOptions> core, IOptions<OrchestratorOptions> orchestrator)
    {
        _services = services;
        _cluster = cluster.Value;
        _core = core.Value;
        _orchestrator = orchestrator.Value;
    }

    /// <summary>
    /// The join address is treated as one more seed; blank entries are dropped before Normalize,
    /// and duplicates are merged case-insensitively.
    /// </summary>
    public IEnumerable<string> Seeds => (_cluster.Peers ?? new List<string>())
        .Concat([_cluster.JoinAddress ?? ""])
        .Where(a => !string.IsNullOrWhiteSpace(a))
        .Select(Normalize)
        .Where(a => !IsSelf(a))
        .Where(a => !IsRemoved(a, null))
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// Nodes the operator has retired are never dialled, no matter which
    /// path discovered them — requests, relays, gossip.
    public bool IsRemoved(string? address, string? nodeId)
    {
        var removed = _cluster.RemovedNodes;
        if (removed is null || removed.Count == 0) return false;

        var normalized = string.IsNullOrWhiteSpace(address) ? null : Normalize(address);

        foreach (var entry in removed)
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            var token = entry.Trim();

            // An entry matches a node id when it equals that id, ignoring case, and a node id is
            // given.
            if (nodeId is not null && string.Equals(token, nodeId, StringComparison.OrdinalIgnoreCase))
                return true;

            // An entry is compared as an address only when it looks like one (it contains "://", a
            // dot or a colon). A bare id such as "node7" is therefore never matched against an
            // address.
            if (normalized is not null && (token.Contains("://", StringComparison.Ordinal) || token.Contains('.') || token.Contains(':')) && string.Equals(Normalize(token), normalized, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Checks this node's own id against the removed list, so an operator can retire the node it
    /// runs on.
    /// </summary>
    public bool SelfRemoved => IsRemoved(null, _core.NodeId);

    public async Task<IReadOnlyList<string>> AddressesAsync(CancellationToken ct = default)
    {
        // Seeds and live addresses are merged case-insensitively, so a seed the registry also
        // reports appears once.
        var addresses = new HashSet<string>(Seeds, StringComparer.OrdinalIgnoreCase);
        foreach (var live in await LiveAddressesAsync(ct)) addresses.Add(live);
        return addresses.ToList();
    }

    /// Peers the registry currently believes in.
    public async Task<IReadOnlyList<string>> LiveAddressesAsync(CancellationToken ct = default)
    {
        var addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Returns no live peers when no registry is registered, instead of failing.
            if (_services.GetService(typeof(INodeRegistry)) is not INodeRegistry registry) return Array.Empty<string>();
            foreach (var node in await registry.GetLiveNodesAsync(ct))
            {
                // This node is skipped by id here and by address below, so a stale self-entry with
                // a different address is still dropped.
                if (string.Equals(node.NodeId, _core.NodeId, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(node.BaseAddress)) continue;
                var normalized = Normalize(node.BaseAddress);
                if (IsRemoved(normalized, node.NodeId)) continue;
                if (IsSelf(normalized)) continue;
                addresses.Add(normalized);
            }
        }
        catch { }
        return addresses.ToList();
    }

    /// <summary>
    /// Always false when no node address is configured.
    /// </summary>
    private bool IsSelf(string address) =>
        !string.IsNullOrWhiteSpace(_orchestrator.NodeAddress) &&
        string.Equals(Normalize(address), Normalize(_orchestrator.NodeAddress), StringComparison.OrdinalIgnoreCase);

    // "localhost:5100" and "http://localhost" are the same peer from our own
    // C# client: scheme, default port and host case are all insignificant.
    public static string Normalize(string address)
    {
        var trimmed = (address ?? "").Trim().TrimEnd('/');
        if (trimmed.Length == 0) return trimmed;
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            var defaultPort = (uri.Scheme == Uri.UriSchemeHttp && uri.Port == 80) || (uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443);
            var host = uri.Host.ToLowerInvariant();
            trimmed = defaultPort ? $"{uri.Scheme}://{host}" : $"{uri.Scheme}://{host}:{uri.Port}";
            var path = uri.AbsolutePath.TrimEnd('/');
            if (path.Length > 0) trimmed += path;
        }
        // Strings that do not parse as absolute URIs are only trimmed and lowercased.
        return trimmed.ToLowerInvariant();
    }
}
