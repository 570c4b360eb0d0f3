/*
 * Sends authenticated JSON and byte requests to peer nodes and fans gossip out to every known
 * peer. Peer addresses come from PeerDirectory, and every request is built by one helper that
 * stamps the node id and, when present, the token. Three HttpClient instances split traffic by
 * expected length: a short gossip client, a longer work client for chunked artifact calls, and a
 * streaming bulk client for downloads. Failures are never thrown to callers; each method logs or
 * swallows them and returns a neutral value such as false, default, null or 0.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Orchestrator;

public sealed class PeerClient
{
    private readonly PeerDirectory _peers;
    private readonly ClusterIdentity _identity;
    private readonly ClusterOptions _cluster;
    private readonly ILogger<PeerClient> _logger;
    private readonly HttpClient _http;
    private readonly HttpClient _work;
    // A long timeout on the bulk client: it streams, and the cancellation
    // token is what bounds it in practice.
    private readonly HttpClient _bulk = new() { Timeout = TimeSpan.FromHours(6) };

    public PeerClient(PeerDirectory peers, ClusterIdentity identity, IOptions<ClusterOptions> cluster, ILogger<PeerClient> logger)
    {
        _peers = peers;
        _identity = identity;
        _cluster = cluster.Value;
        _logger = logger;
        // The timeout has a floor, so a configured value of 0 or 1 still gives the gossip client 2
        // seconds.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(2, _cluster.GossipTimeoutSeconds)) };
        // Work calls get a floor of 5 seconds; a configured 3 becomes 5, while 30 stays 30.
        _work = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(5, _cluster.WorkTimeoutSeconds)) };
    }

    private HttpRequestMessage Build(HttpMethod method, string address, string path, object? body)
    {
        var request = new HttpRequestMessage(method, address.TrimEnd('/') + path);
        request.Headers.TryAddWithoutValidation("X-MapSystem-Node", _identity.NodeId);
        // The token header is added only when the identity carries a non-blank token, so a node
        // without one still sends its node id.
        if (!string.IsNullOrWhiteSpace(_identity.Token)) request.Headers.TryAddWithoutValidation("X-MapSystem-Token", _identity.Token);
        if (body is not null) request.Content = JsonContent.Create(body);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return request;
    }

    /// <summary>
    /// Posts the payload to every address from the directory in parallel and returns how many peers
    /// answered with a success status. It returns 0 when there are no peers.
    /// </summary>
    public async Task<int> BroadcastAsync(string path, object payload, CancellationToken ct = default)
    {
        var targets = await _peers.AddressesAsync(ct);
        if (targets.Count == 0) return 0;
        var results = await Task.WhenAll(targets.Select(async address =>
        {
            // Each peer is isolated: a rejection or exception only marks that peer false, so one
            // dead node cannot fail the whole broadcast.
            try
            {
                using var response = await _http.SendAsync(Build(HttpMethod.Post, address, path, payload), ct);
                if (!response.IsSuccessStatusCode) _logger.LogDebug("Peer {Peer} rejected {Path}: {Status}", address, path, (int)response.StatusCode);
                return response.IsSuccessStatusCode;
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Peer {Peer} unreachable for {Path}.", address, path);
                return false;
            }
        }));
        return results.Count(ok => ok);
    }

    /// <summary>
    /// Returns default both on a non-success status and on any exception, cancellation included, so
    /// callers cannot tell a failed call from a missing body.
    /// </summary>
    public async Task<T?> PostAsync<T>(string address, string path, object payload, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.SendAsync(Build(HttpMethod.Post, address, path, payload), ct);
            if (!response.IsSuccessStatusCode) return default;
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken: ct);
        }
        catch { return default; }
    }

    public async Task<T?> GetAsync<T>(string address, string path, CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.SendAsync(Build(HttpMethod.Get, address, path, null), ct);
            if (!response.IsSuccessStatusCode) return default;
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken: ct);
        }
        catch { return default; }
    }

    public Task<IReadOnlyList<string>> PeersAsync(CancellationToken ct = default) => _peers.AddressesAsync(ct);

    /// Only nodes the registry currently believes in. Run dispatch uses this:
    /// a dispatched agent talks to the map over the network, so situating it
    /// on a dead node just leaves it retrying a link that is never coming back.
    public Task<IReadOnlyList<string>> LivePeersAsync(CancellationToken ct = default) => _peers.LiveAddressesAsync(ct);

    /// <summary>
    /// No node id is passed, so only removed-list entries shaped like addresses can match here.
    /// </summary>
    public bool IsRemovedPeer(string address) => _peers.IsRemoved(address, null);

    /// Raw-byte call for the chunked artifact protocol — payloads are base64
    /// chunks, so a JSON round-trip would only add double encoding.
    public async Task<byte[]?> PostBytesAsync(string address, string path, object payload, CancellationToken ct = default)
    {
        try
        {
            using var response = await _work.SendAsync(Build(HttpMethod.Post, address, path, payload), ct);
            if (!response.IsSuccessStatusCode) return null;
            // The body is returned as raw bytes, and a non-success status gives null rather than
            // an empty array.
            return await response.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Peer {Peer} failed on {Path}.", address, path);
            return null;
        }
    }

    /// Streams the response to disk, returning the byte count written. A whole
    /// container buffered through a JSON round-trip is exactly what the byte
    /// transport exists to avoid.
    public async Task<long> DownloadAsync(string address, string path, string destination, CancellationToken ct = default)
    {
        try
        {
            using var request = Build(HttpMethod.Get, address, path, null);
            // Reading only the headers first keeps the body unbuffered, so it can be copied to
            // disk as it arrives.
            using var response = await _bulk.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Peer {Peer} refused {Path}: {Status}", address, path, (int)response.StatusCode);
                return 0;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var output = File.Create(destination);
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            // Copies in 256 KiB blocks, since 1 << 18 is 262144 bytes.
            await input.CopyToAsync(output, 1 << 18, ct);
            await output.FlushAsync(ct);
            // A refused or failed download also returns 0, so callers cannot tell an empty file
            // from a failure by the count alone.
            return output.Length;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Downloading {Path} from {Peer} failed.", path, address);
            return 0;
        }
    }
}
