/*
 * Immutable flag set a data store publishes to say which optional operations it supports; every
 * flag defaults to false and is set only at construction.
 */
namespace MapSystem.DataStores.Abstractions;

public sealed record DataStoreCapabilities
{
    public bool NativeMvt      { get; init; }
    public bool Reprojection   { get; init; }
    public bool Transactions   { get; init; }
    public bool Raster         { get; init; }
    public bool NativeTwkb     { get; init; }
    public bool NativePaging   { get; init; }

    /// <summary>Common default: nothing supported.</summary>
    public static DataStoreCapabilities VectorOnly { get; } = new();
}
