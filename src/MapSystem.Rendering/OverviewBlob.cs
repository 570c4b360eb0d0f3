using System;

namespace MapSystem.Rendering;

/// <summary>
/// A rendered grid image plus the wall-clock instant the image was
/// produced.
/// </summary>
public readonly record struct OverviewBlob(byte[] Data, DateTime BuiltUtc);
