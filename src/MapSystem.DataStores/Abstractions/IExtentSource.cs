/*
 * Declares how to fetch a layer's WGS84 bounding box asynchronously; the result may be null.
 */
using System.Threading;
using System.Threading.Tasks;
using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Abstractions;

public interface IExtentSource
{
    Task<BoundingBox?> GetExtentWgs84Async(LayerConfig layer, CancellationToken ct = default);
}
