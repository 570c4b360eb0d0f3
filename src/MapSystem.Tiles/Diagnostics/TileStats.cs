using System.Collections.Concurrent;
using System.Diagnostics;

namespace MapSystem.Tiles.Diagnostics;

/// <summary>Activity sources of MapSystem, for tracing.</summary>
public static class MapSystemDiagnostics
{
    /// <summary>Tile production spans ("tile.produce").</summary>
    public static readonly ActivitySource Tiles = new("MapSystem.Tiles");
}

/// <summary>One layer's tile serving figures: request and cache-hit counts and latency percentiles.</summary>
public sealed record LayerTileStats(string Layer, long Requests, long CacheHits, double CacheHitPercent,
    double P50Ms, double P95Ms, double P99Ms, double MaxMs);

/// <summary>
/// Per-layer tile statistics since start: counts of requests and cache hits, and latency
/// percentiles over the most recent <see cref="Window"/> requests of each layer, and the slowest request.
/// </summary>
public sealed class TileStats
{
    /// <summary>Number of recent durations kept per layer for the percentiles.</summary>
    public const int Window = 1024;

    private sealed class Layer
    {
        public long Requests, Hits;
        public double Max;
        public readonly double[] Ms = new double[Window];
    }

    private readonly ConcurrentDictionary<string, Layer> _layers = new();

    /// <summary>Counts one served tile of a layer, whether it came from the cache, and its duration.</summary>
    public void Record(string layer, bool hit, double ms)
    {
        var l = _layers.GetOrAdd(layer, _ => new Layer());
        lock (l)
        {
            l.Ms[l.Requests % Window] = ms;
            l.Requests++;
            if (hit) l.Hits++;
            l.Max = Math.Max(l.Max, ms);
        }
    }

    /// <summary>The figures of every layer that served a tile, ordered by layer.</summary>
    public IReadOnlyList<LayerTileStats> Snapshot() => _layers.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p =>
    {
        var l = p.Value;
        double[] ms; long requests, hits; double max;
        lock (l) { requests = l.Requests; hits = l.Hits; max = l.Max; ms = l.Ms[..(int)Math.Min(requests, Window)]; }
        Array.Sort(ms);
        double At(double q) => ms.Length == 0 ? 0 : Math.Round(ms[(int)Math.Ceiling(q * ms.Length) - 1], 1);
        return new LayerTileStats(p.Key, requests, hits, requests == 0 ? 0 : Math.Round(100.0 * hits / requests, 1),
            At(0.50), At(0.95), At(0.99), Math.Round(max, 1));
    }).ToList();
}
