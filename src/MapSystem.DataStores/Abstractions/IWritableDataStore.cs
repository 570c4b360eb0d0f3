/*
 * Declares feature editing for a layer: a writability check, then insert, update and delete keyed
 * by a string feature id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MapSystem.Core.Domain;
using NetTopologySuite.Geometries;

namespace MapSystem.DataStores.Abstractions;

public interface IWritableDataStore
{
    bool CanWrite(LayerConfig layer);
    /// <summary>
    /// Returns the inserted feature's id as a string.
    /// </summary>
    Task<string> InsertAsync(LayerConfig layer, FeatureRecord feature, CancellationToken ct = default);
    /// <summary>
    /// Takes new attribute values and an optional geometry for the feature with the given id.
    /// </summary>
    Task<int> UpdateAsync(
        LayerConfig layer,
        string fid,
        IReadOnlyDictionary<string, object?> attributes,
        Geometry? geometry,
        CancellationToken ct = default);
    Task<int> DeleteAsync(LayerConfig layer, string fid, CancellationToken ct = default);
}
