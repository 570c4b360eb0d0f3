using SkiaSharp;

namespace MapSystem.Rendering;

/// <summary>The CPU provider (<c>MapSystem:Render:Gpu</c> = "off"): no GPU surface, so the renderer paints into CPU memory.</summary>
public sealed class CpuGpuSurfaceProvider : IGpuSurfaceProvider
{
    /// <inheritdoc />
    public bool IsAvailable => false;

    /// <inheritdoc />
    public SKSurface? TryCreateSurface(int width, int height) => null;
}
