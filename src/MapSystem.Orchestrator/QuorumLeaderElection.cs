using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MapSystem.Core.Configuration;

namespace MapSystem.Orchestrator;

/// <summary>
/// Decentralized leader election by strict majority. Each round, a control-plane
/// candidate either renews its own leadership or solicits lease votes from every visible
/// peer. The candidate holds the lease only while a strict majority of the voters it can see
/// agree, or, when solo leadership is allowed, in clusters of fewer than three nodes.
/// </summary>
public sealed class QuorumLeaderElection : BackgroundService, ILeaderElection
{
    private readonly PeerClient _peers;
    private readonly LeaseBook _localLeases;
    private readonly ClusterIdentity _identity;
    private readonly OrchestratorOptions _options;
    private readonly ClusterOptions _cluster;
    private readonly ILogger<QuorumLeaderElection> _logger;

    private long _term;
    private volatile bool _isLeader;
    private string? _knownLeader;
    private DateTimeOffset _leaseUntil = DateTimeOffset.MinValue;
    private DateTimeOffset _backoffUntil = DateTimeOffset.MinValue;
    private readonly Random _random = new();

    public QuorumLeaderElection(
        PeerClient peers,
        LeaseBook localLeases,
        ClusterIdentity identity,
        IOptions<OrchestratorOptions> options,
        IOptions<ClusterOptions> cluster,
        ILogger<QuorumLeaderElection> logger)
    {
        _peers = peers;
        _localLeases = localLeases;
        _identity = identity;
        _options = options.Value;
        _cluster = cluster.Value;
        _logger = logger;
    }

    /// <summary>
    /// The flag alone is not enough. Leadership also lapses once _leaseUntil passes, even if no
    /// round clears the flag.
    /// </summary>
    public bool IsLeader => _isLeader && DateTimeOffset.UtcNow < _leaseUntil;
    public string? KnownLeader => IsLeader ? _identity.NodeId : _knownLeader;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.IsControlPlane)
        {
            _logger.LogInformation("Not a control-plane candidate; quorum election skipped.");
            return;
        }

        // The lease is floored at 6s. With a 9s lease, renewal runs every 3s and the vote TTL is
        // 1.8s clamped up to 2s. A 30s lease gives a 5s vote TTL.
        var lease = TimeSpan.FromSeconds(Math.Max(6, _cluster.LeaseSeconds));
        var renew = lease / 3;
        var voteTtl = TimeSpan.FromSeconds(Math.Clamp(lease.TotalSeconds / 5.0, 2, 5));

        // A random 0.5–4s start delay staggers candidates that boot together, so their first
        // rounds do not split the vote.
        await Task.Delay(TimeSpan.FromMilliseconds(_random.Next(500, 4_000)), stoppingToken);

        _logger.LogInformation(
            "Quorum leader election started (lease {Lease}s, vote {Vote}s).",
            lease.TotalSeconds, voteTtl.TotalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunRoundAsync(lease, voteTtl, stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Election round failed; retrying.");
            }

            // Renew well inside the lease window; jitter avoids lockstep rounds.
            await Task.Delay(renew + TimeSpan.FromMilliseconds(_random.Next(0, 1_500)), stoppingToken);
        }

        _isLeader = false;
    }

    private async Task RunRoundAsync(TimeSpan lease, TimeSpan voteTtl, CancellationToken ct)
    {
        if (_cluster.Retiring)
        {
            // Graceful retirement: release leadership and never re-stand, so leadership
            // migrates to a surviving control-plane node.
            if (_isLeader)
            {
                _isLeader = false;
                _leaseUntil = DateTimeOffset.MinValue;
                _logger.LogWarning("Node {NodeId} is retiring: leadership released, not standing for election.",
                    _identity.NodeId);
            }
            return;
        }

        // A sitting leader skips voting and only re-announces.
        if (IsLeader)
        {
            // Renew the authority lease before peer leases lapse.
            await AnnounceAsync(lease, ct);
            // Extended only after the broadcast returns. If AnnounceAsync throws, the lease is not
            // extended and runs out on its own.
            _leaseUntil = DateTimeOffset.UtcNow.Add(lease);
            return;
        }

        // Cool-down set by a lost round. No peer discovery or voting until it passes.
        if (DateTimeOffset.UtcNow < _backoffUntil)
        {
            return; // cool-down after a lost vote
        }

        var discovered = await _peers.PeersAsync(ct);
        var peers = discovered.Where(p => !_peers.IsRemovedPeer(p)).ToList();
        // Quorum is over discovered (non-removed) peers + self, never a configured node
        // count.
        var voters = peers.Count + 1;
        // Strict majority of voters including self. For example, 2 peers give 3 voters needing 2,
        // and 3 peers give 4 voters needing 3.
        var needed = voters / 2 + 1;

        // The term rises on every attempt, including lost ones, so each request carries a newer
        // term than the last.
        _term++;
        var request = new LeaseRequest(_identity.NodeId, _term, voteTtl.TotalSeconds);

        // Our own vote counts with no loopback round-trip.
        var decision = _localLeases.Vote(request);
        // Anything but an explicit refusal from the local lease book counts as our own vote.
        int votes = decision.Granted != false ? 1 : 0;
        string? refusedBy = null;

        foreach (var peer in peers)
        {
            var reply = await _peers.PostAsync<LeaseReply>(
                peer, "/api/cluster/gossip/lease", request, ct);

            // An unreachable peer (null reply) counts as no vote.
            if (reply is not null && reply.Granted)
                votes++;
            else if (reply?.Holder is { Length: > 0 } holder &&
                     !string.Equals(holder, _identity.NodeId, StringComparison.OrdinalIgnoreCase))
                refusedBy = holder;
        }

        // With solo allowed, 1 or 2 voters need just one vote. For example, 2 voters normally need
        // 2, but here our own vote suffices.
        var solo = _cluster.AllowSoloLeader && voters < 3;
        if (votes >= needed || (solo && votes >= 1))
        {
            _isLeader = true;
            _leaseUntil = DateTimeOffset.UtcNow.Add(lease);
            _knownLeader = _identity.NodeId;
            await AnnounceAsync(lease, ct);
            _logger.LogInformation(
                "Node {NodeId} WON the election with {Votes}/{Voters} vote(s){Solo} and holds the lease until it stops renewing.",
                _identity.NodeId, votes, voters, solo && votes < needed ? " (solo mode, <3 nodes)" : "");
        }
        else
        {
            // Null when no refuser named a holder, so the known leader becomes unknown.
            _knownLeader = refusedBy; // somebody else holds a majority
            _isLeader = false;
            // Back off a full lease plus up to 2s jitter, giving the apparent holder time to renew
            // before we stand again.
            _backoffUntil = DateTimeOffset.UtcNow.Add(lease + TimeSpan.FromMilliseconds(_random.Next(0, 2_000)));
            _logger.LogDebug("Node {NodeId} did not win ({Votes}/{Voters}); leader appears to be {Leader}.",
                _identity.NodeId, votes, voters, refusedBy ?? "unknown");
        }
    }

    /// <summary>
    /// Commits to the local lease book before broadcasting, so this node's own vote reflects the
    /// announcement even if the broadcast fails.
    /// </summary>
    private async Task AnnounceAsync(TimeSpan lease, CancellationToken ct)
    {
        var announcement = new LeaderAnnouncement(_identity.NodeId, _term, lease.TotalSeconds);
        _localLeases.Commit(announcement.NodeId, announcement.Term, announcement.TtlSeconds);
        await _peers.BroadcastAsync("/api/cluster/gossip/leader", announcement, ct);
    }
}
