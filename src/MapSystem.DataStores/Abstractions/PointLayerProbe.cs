using System.Collections.Concurrent;
using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Abstractions;

/// <summary>
/// Detects point layers through the <see cref="IFastPointSource"/> capability.
///   * <see cref="IsPointLayerAsync"/> — is the layer a point layer?
///   * <see cref="ExceedsAsync"/>      — does the layer hold more than a given number of points?
/// Results are memoised per layer for the process lifetime.
/// </summary>
public static class PointLayerProbe
{
    /// <summary>
    /// Keyed by layer id, or by source object when the id is empty. Neither cache is ever cleared,
    /// so answers last for the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _cache = new(StringComparer.Ordinal);
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _exceeds = new(StringComparer.Ordinal);

    /// <summary>True if the layer's configured geometry type contains POINT, or, when no type is configured,
    /// if the store's point source yields at least one row. The probe streams at most one row and is
    /// memoised per layer. A store without a point-lookup capability, or a probe that errors, yields false.</summary>
    public static async ValueTask<bool> IsPointLayerAsync(LayerConfig layer, IDataStore store, CancellationToken ct)
    {
        // A configured geometry type answers without paying the probe.
        if (!string.IsNullOrEmpty(layer.GeometryType))
        {
            // A substring match, so "MultiPoint" also counts as a point layer.
            return layer.GeometryType!.ToUpperInvariant().Contains("POINT");
        }

        if (store is not IFastPointSource fast)
        {
            return false;
        }

        // Layers that share this key also share the cached answer.
        var key = string.IsNullOrEmpty(layer.Id) ? layer.SourceObject : layer.Id!;
        if (_cache.TryGetValue(key, out var isPoint))
        {
            return isPoint;
        }

        // False stays the answer when the stream yields no rows. That empty result is cached too.
        isPoint = false;
        try
        {
            var probe = new FeatureQuery { OutputSrid = 4326, Limit = 1, GeometryOnly = true, IgnoreMaxFeatures = true };
            await foreach (var _ in fast.StreamPointsAsync(layer, probe, ct))
            {
                // The driver only streams (x,y) tuples, so any row yielded is a point.
                isPoint = true;
                break;
            }
        }
#pragma warning disable CA1031 // a probe/store failure answers false
        catch
        {
            // Errors are not cached, so a later call probes again.
            return false;
        }
#pragma warning restore CA1031
        _cache[key] = isPoint;

        // The probe proved a point layer while no geometry type was configured: lift the configured
        // type so later code paths see a consistent layer.
        if (isPoint && string.IsNullOrEmpty(layer.GeometryType))
        {
            // Mutates the shared layer config. After this, later calls answer from the geometry
            // type without using the cache.
            layer.GeometryType = "POINT";
        }
        return isPoint;
    }

    /// <summary>True only if the layer has strictly more than <paramref name="threshold"/> points, reading
    /// at most threshold+1 points. A threshold of zero or less answers true. Memoised per (layer id + threshold)
    /// for the process lifetime. An absent or erroring point source answers false.</summary>
    public static async ValueTask<bool> ExceedsAsync(LayerConfig layer, IDataStore store, int threshold, CancellationToken ct)
    {
        // Answers true without reading, even for an empty layer.
        if (threshold <= 0)
        {
            return true;
        }
        if (store is not IFastPointSource fast)
        {
            return false;
        }

        // The threshold is part of the key, e.g. "roads|500", so each threshold is cached
        // separately.
        var key = (string.IsNullOrEmpty(layer.Id) ? layer.SourceObject : layer.Id!) + "|" + threshold;
        if (_exceeds.TryGetValue(key, out var v))
        {
            return v;
        }

        // Streams at most threshold+1 geometry tuples and stops there.
        var n = 0;
        try
        {
            // Threshold 1000 reads at most 1001 rows. Reaching 1001 proves the layer exceeds the
            // threshold.
            var probe = new FeatureQuery { OutputSrid = 4326, Limit = threshold + 1, GeometryOnly = true, IgnoreMaxFeatures = true };
            await foreach (var _ in fast.StreamPointsAsync(layer, probe, ct))
            {
                // Stops streaming as soon as the count passes the threshold.
                if (++n > threshold)
                {
                    break;
                }
            }
        }
#pragma warning disable CA1031 // best-effort classification: an absent/erroring point source answers false
        catch
        {
            // Not cached, so a later call retries.
            return false;
        }
#pragma warning restore CA1031

        var exceeds = n > threshold;
        _exceeds[key] = exceeds;
        return exceeds;
    }
}
