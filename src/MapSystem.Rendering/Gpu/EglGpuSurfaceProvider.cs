// STAND-IN: a plain stand-in for the EGL GPU surface provider. A GPU device is not rebuilt here; this
// provider never obtains an EGL GPU context, so it reports IsAvailable = false, hands out no surface and
// never throws, and the renderer takes its CPU path.
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace MapSystem.Rendering;

/// <summary>Stand-in for the EGL (headless OpenGL) GPU provider: no EGL GPU context can be had, so no surface.</summary>
public sealed class EglGpuSurfaceProvider : IGpuSurfaceProvider
{
    /// <summary>Logs once that no EGL GPU context is available.</summary>
    public EglGpuSurfaceProvider(ILogger<EglGpuSurfaceProvider>? logger)
        => logger?.LogInformation("No EGL GPU context available; rendering on the CPU.");

    /// <inheritdoc />
    public bool IsAvailable => false;

    /// <inheritdoc />
    public SKSurface? TryCreateSurface(int width, int height) => null;
}
