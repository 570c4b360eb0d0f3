// Stand-in for the GPU monitor: these machines have no GPU to read, so it reports none (no load, no memory).
namespace MapSystem.Ogc;

/// <summary>
/// Stand-in for the GPU monitor: a GPU is a device these machines lack, so this reports no GPU and
/// zero load. The settings screen and API hide the GPU gauges when <see cref="IsAvailable"/> is false.
/// </summary>
public sealed class GpuMonitor
{
    /// <summary>Always false: no GPU is read on this machine.</summary>
    public bool IsAvailable => false;

    /// <summary>GPU load in percent; 0 without a GPU.</summary>
    public double UtilizationPercent => 0;

    /// <summary>GPU memory use in percent; 0 without a GPU.</summary>
    public double MemoryPercent => 0;
}
