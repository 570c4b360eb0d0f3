/*
 * Declares asynchronous streaming of a layer's features, filtered by a query, as bare WGS84
 * coordinate pairs.
 */
using System.Collections.Generic;
using System.Threading;
using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Abstractions;

public interface IFastPointSource
{
    IAsyncEnumerable<(double xWgs, double yWgs)> StreamPointsAsync(
        LayerConfig layer,
        FeatureQuery query,
        CancellationToken ct = default);
}
