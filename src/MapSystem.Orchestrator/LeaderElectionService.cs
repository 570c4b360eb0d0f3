using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MapSystem.Core.Catalog;

namespace MapSystem.Orchestrator;

/// <summary>
/// Control-plane HA leader election built on <see cref="IDistributedLock"/>: every candidate contends for
/// the `control-plane-leader` lease and keeps it renewed. At most one node holds it at a time. When the
/// leader dies its lease expires and another candidate acquires it on its next loop (~10 s), then runs
/// the reconcile loop — automatic failover, no manual promotion.
/// On clean shutdown the leader releases immediately so failover is instant.
/// </summary>
public sealed class LeaderElectionService : BackgroundService, ILeaderElection
{
    /// <summary>
    /// The renew interval is Lease/3 (10 s), which allows two missed renewals before the 30 s lease
    /// runs out.
    /// </summary>
    private static readonly TimeSpan Lease = TimeSpan.FromSeconds(30);   // TTL of the leadership lease
    private readonly IDistributedLock _lock;
    private readonly OrchestratorOptions _options;
    private readonly ILogger<LeaderElectionService> _logger;
    /// <summary>
    /// The field is volatile so that IsLeader, read from other services' threads, sees the latest
    /// handle this loop has written.
    /// </summary>
    private volatile ILockHandle? _handle;

    public LeaderElectionService(IDistributedLock distributedLock, IOptions<OrchestratorOptions> options, ILogger<LeaderElectionService> logger)
    {
        _lock = distributedLock;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>True only on the node currently holding the control-plane lease.</summary>
    public bool IsLeader => _handle is not null;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only control-plane candidates take part; pure serving/worker nodes never become leader.
        if (!_options.IsControlPlane)
        {
            _logger.LogInformation("Not a control-plane candidate; leader election skipped.");
            return;
        }

        // Renew well inside the lease (Lease/3) so a single missed tick doesn't drop leadership.
        var interval = Lease / 3;
        var lastRenewed = DateTime.UtcNow;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var held = _handle;
                if (held is not null)
                {
                    // Extend our lease; if it fails (e.g. the lease raced away) step down
                    // and let someone else lead.
                    if (!await held.RenewAsync(Lease, stoppingToken))
                    {
                        _handle = null;
                        _logger.LogWarning("Lost control-plane leadership (lease renewal failed).");
                    }
                    else
                    {
                        lastRenewed = DateTime.UtcNow;
                    }
                }
                else
                {
                    // No waiting for the lock: every candidate simply tries again on its next tick.
                    var acquired = await _lock.AcquireAsync("control-plane-leader", Lease, TimeSpan.Zero, stoppingToken);
                    if (acquired is not null)
                    {
                        _handle = acquired;
                        lastRenewed = DateTime.UtcNow;
                        _logger.LogInformation("Acquired control-plane leadership.");
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Leader election step failed; retrying.");
                // Step down before the lease can lapse if renewals keep failing.
                if (_handle is not null && DateTime.UtcNow - lastRenewed + interval >= Lease)
                {
                    _handle = null;
                    _logger.LogWarning("Lost control-plane leadership (lease renewal kept failing).");
                }
            }

            try { await Task.Delay(interval, stoppingToken); } catch (OperationCanceledException) { break; }
        }

        // Release promptly on clean shutdown so a peer takes over without waiting for the lease to lapse.
        var current = _handle;
        if (current is not null)
        {
            // The handle is cleared before it is disposed, so IsLeader is already false while the
            // release is in progress.
            _handle = null;
            await current.DisposeAsync();
            _logger.LogInformation("Released control-plane leadership (shutdown).");
        }
    }
}
