using SkiaSharp;

namespace MapSystem.Rendering;

public interface IGpuSurfaceProvider
{
    /// <summary>
    /// When this is false, TryCreateSurface is expected to return null.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>Hardware surface, or null if unavailable/disabled (caller falls back to a CPU surface).</summary>
    SKSurface? TryCreateSurface(int width, int height);
}
