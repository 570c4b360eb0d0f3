using System.Diagnostics;
using MapSystem.Core.Runtime;

namespace MapSystem.Core.Runtime;

/// <summary>Throttles processing to the administrator's CPU and memory budget.</summary>
public sealed class ResourceGovernor
{
    private readonly ISystemSettingsService _settings;
    /// <summary>
    /// Kept for the instance's lifetime; every sample calls Refresh on it instead of asking for a
    /// new process handle.
    /// </summary>
    private readonly Process _process = Process.GetCurrentProcess();
    private readonly object _gate = new();

    private DateTime _lastSampleUtc = DateTime.UtcNow;
    private TimeSpan _lastCpuTime;
    private double _cpuPercent;

    /// <summary>Creates a governor bound to the system settings.</summary>
    public ResourceGovernor(ISystemSettingsService settings)
    {
        _settings = settings;
        // Seeds the CPU baseline so the first sample measures only the time since construction.
        _lastCpuTime = _process.TotalProcessorTime;
    }

    /// <summary>Current CPU utilisation, 0–100 (normalised across cores).</summary>
    public double CpuPercent
    {
        get
        {
            Sample();
            return _cpuPercent;
        }
    }

    /// <summary>Current working-set usage as a percentage of total memory, 0–100.</summary>
    public double MemoryPercent
    {
        get
        {
            var totalBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // A non-positive total is read as 0% rather than dividing by it.
            if (totalBytes <= 0)
            {
                return 0;
            }

            // Without Refresh the working set stays at the value cached when the process was last
            // read.
            _process.Refresh();
            // Example: 2 GiB working set against 8 GiB available gives 25.
            return (100.0 * _process.WorkingSet64) / totalBytes;
        }
    }

    /// <summary>True when either the CPU or memory ceiling is exceeded.</summary>
    public bool IsOverBudget
    {
        get
        {
            var s = _settings.Current;
            // Short-circuit: memory is not read when the CPU ceiling alone is already exceeded.
            return CpuPercent > s.MaxCpuPercent || MemoryPercent > s.MaxMemoryPercent;
        }
    }

    /// <summary>
    /// Yields until the process is back under budget (bounded), pacing the caller in small
    /// steps. This is the cooperative CPU/memory governor: call it between units of work so a
    /// background cache build never starves the server.
    /// </summary>
    public async Task ThrottleAsync(CancellationToken ct = default)
    {
        // Waits at most 40 × 250 ms, about 10 seconds, then returns even if still over budget;
        // cancellation throws from Delay.
        for (var i = 0; i < 40 && IsOverBudget; i++)
        {
            await Task.Delay(250, ct);
        }
    }

    /// <summary>
    /// Computes CPU usage from a minimum-interval sample (total process CPU time over wall time,
    /// normalised by core count).
    /// </summary>
    private void Sample()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var elapsed = now - _lastSampleUtc;
            // Reads closer than 250 ms apart return the previous value, so a short interval cannot
            // give a noisy reading.
            if (elapsed < TimeSpan.FromMilliseconds(250))
            {
                return;
            }

            _process.Refresh();

            var cpu = _process.TotalProcessorTime;
            var cpuDelta = (cpu - _lastCpuTime).TotalMilliseconds;
            // Example: 500 ms of CPU over 250 ms wall time on 4 cores is 500 / 1000 = 50%.
            var available = elapsed.TotalMilliseconds * Environment.ProcessorCount;
            // Clamped because the time deltas can land outside 0–100.
            _cpuPercent = available > 0 ? Math.Clamp(100.0 * cpuDelta / available, 0, 100) : 0;

            _lastCpuTime = cpu;
            _lastSampleUtc = now;
        }
    }
}
