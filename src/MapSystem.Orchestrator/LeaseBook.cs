namespace MapSystem.Orchestrator;

/// <summary>
/// Lease voting state held on each peer. A LeaseRequest is granted when no fresh holder exists
/// or when the requester is the current holder renewing.
/// </summary>
public sealed class LeaseBook
{
    private readonly object _gate = new();
    private string? _holder;
    private long _term;
    private DateTimeOffset _expires = DateTimeOffset.MinValue;

    public LeaseReply Vote(LeaseRequest request)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            // _expires starts at MinValue, so the first request always finds the lease vacant.
            var vacant = _holder is null || now >= _expires;
            // Case-insensitive, so a renewal by "Node-A" matches a lease held as "node-a". With no
            // holder, this is false.
            var renewal = string.Equals(_holder, request.NodeId, StringComparison.OrdinalIgnoreCase);
            if (vacant || renewal)
            {
                _holder = request.NodeId;
                // A lower-term request can still take a vacant lease, but the reply carries the
                // higher stored term.
                _term = Math.Max(_term, request.Term);
                // The TTL is floored at 1 second, so 0.2 gives a 1 s lease.
                _expires = now.AddSeconds(Math.Max(1, request.TtlSeconds));
                return new LeaseReply(true, _holder, _term);
            }
            return new LeaseReply(false, _holder, _term);
        }
    }

    /// <summary>A leader accepted by peers stamps its lease locally too.</summary>
    public void Commit(string nodeId, long term, double ttlSeconds)
    {
        lock (_gate)
        {
            _holder = nodeId;
            _term = Math.Max(_term, term);
            _expires = DateTimeOffset.UtcNow.AddSeconds(Math.Max(1, ttlSeconds));
        }
    }

    public (string? Holder, DateTimeOffset Expires) Current { get { lock (_gate) return (_holder, _expires); } }
}
