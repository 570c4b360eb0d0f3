using NetTopologySuite.Features;
using NetTopologySuite.IO.VectorTiles;
using NetTopologySuite.IO.VectorTiles.Mapbox;
using NetTopologySuite.IO.VectorTiles.Tiles;
using Tile = NetTopologySuite.IO.VectorTiles.Tiles.Tile;
using NetTopologySuite.Simplify;
using NetTopologySuite.Geometries;
using MapSystem.DataStores.Abstractions;

namespace MapSystem.Tiles.Mvt;

/// <summary>
/// C.11 — encodes a set of <see cref="FeatureRecord"/>s as one MVT v2 tile.
///
/// Encoding pipeline
/// -----------------
///   1. (Optional) Simplify geometry per-feature using
///      `TopologyPreservingSimplifier` with `tolerance` in the units of
///      the features' CRS.
///   2. Wrap geometries into a `VectorTile` with one `Layer` named
///      `layerName`. Every feature that has a store-side `Id` carries it
///      as an attribute named <c>__id</c> — that's our cross-store
///      correlation key for SLD rules and for client-side hit-testing.
///   3. Use NTS.IO.VectorTiles' `MapboxTileWriter.Write` against an
///      in-memory stream.
///
/// Features without geometry are skipped; a tile with nothing to write
/// is returned as an empty array.
/// </summary>
public static class MvtEncoder
{
    /// <param name="layerName">MVT layer name (e.g. <c>"default"</c>).</param>
    /// <param name="features">Features in the layer's native CRS.</param>
    /// <param name="z"/><param name="x"/><param name="y">Tile coordinates
    /// — used to derive the NTS <c>Tile.Id</c> for the VectorTile.</param>
    /// <param name="extent">Tile extent in pixels (4096 is the MVT
    /// default).</param>
    /// <param name="simplifyTolerance">Tolerance for topology-preserving
    /// simplification, in the features' CRS units. 0 = no simplification.</param>
    public static byte[] Encode(
        string layerName,
        IReadOnlyCollection<FeatureRecord> features,
        int z,
        int x,
        int y,
        uint extent = 4096,
        double simplifyTolerance = 0.0)
    {
        // An empty input short-circuits before any tile or layer object is built; callers get a
        // zero-length array rather than a tile with no layers.
        if (features.Count == 0) return Array.Empty<byte>();

        var tile = new Tile(x: x, y: y, zoom: z);
        var vt = new VectorTile { TileId = tile.Id };
        var layer = new Layer { Name = layerName };

        int written = 0;
        foreach (var f in features)
        {
            var geom = f.Geometry;
            // Null or empty geometries are skipped and not counted, so they never reach the
            // writer.
            if (geom is null || geom.IsEmpty) continue;

            if (simplifyTolerance > 0)
            {
                var simp = TopologyPreservingSimplifier.Simplify(geom, simplifyTolerance);
                // If simplification collapses the geometry to nothing, the unsimplified geometry
                // is kept so the feature is not lost from the tile.
                if (simp is not null && !simp.IsEmpty) geom = simp;
            }

            var attrs = new NetTopologySuite.Features.AttributesTable();
            foreach (var (k, v) in f.Attributes)
            {
                // Null-valued attributes are dropped rather than written as empty values.
                if (v is not null) attrs.Add(k, v);
            }
            var feat = new NetTopologySuite.Features.Feature(geom, attrs);
            // Carry the store's internal id back so clients can correlate
            // a hit-test to a server-side row (e.g. for subsequent
            // GetFeatureInfo). The "__" prefix keeps it out of the way of
            // SLD attribute references in normal styles.
            if (f.Id is not null) feat.Attributes.Add("__id", f.Id);

            layer.Features.Add(feat);
            written++;
        }
        // Every feature may have been skipped for lacking geometry; this returns the same empty
        // result as an empty input, not a tile with an empty layer.
        if (written == 0) return Array.Empty<byte>();

        vt.Layers.Add(layer);

        using var ms = new MemoryStream(capacity: 32 * 1024);
        // MapboxTileWriter.Write(VectorTile, Stream, 1, 1, extent, idAttributeName)
        // `extent` is the MVT tile-space extent (4096 typical).
        // "id" = attribute name the writer maps to the MVT feature "id" field.
        MapboxTileWriter.Write(vt, ms, 1, 1, extent, "id");
        // ToArray copies only the written bytes, so the 32 KB starting capacity never pads the
        // result.
        return ms.ToArray();
    }

    /// <summary>
    /// Allocation-minimal encoder for raw layer tiles.
    /// Uses <see cref="FastMvtEncoder"/> instead of MapboxTileWriter.
    /// When simplifying, features without geometry are dropped.
    /// </summary>
    public static byte[] EncodeFast(
        string layerName,
        IReadOnlyCollection<FeatureRecord> features,
        int z,
        int x,
        int y,
        uint extent = 4096,
        double simplifyTolerance = 0.0)
    {
        if (features.Count == 0) return Array.Empty<byte>();

        // Optional simplification — relatively rare for table tiles, but supported.
        if (simplifyTolerance > 0)
        {
            // Build a new features list with simplified geometry.
            // Features whose simplification comes out empty pass through unchanged.
            var list = new List<FeatureRecord>(features.Count);
            foreach (var f in features)
            {
                // With simplification on, features with no geometry are dropped here; without it
                // they go to FastMvtEncoder unfiltered.
                if (f.Geometry is null || f.Geometry.IsEmpty) continue;
                var simp = TopologyPreservingSimplifier.Simplify(f.Geometry, simplifyTolerance);
                if (simp is not null && !simp.IsEmpty)
                {
                    // A fresh record is built instead of mutating the caller's feature, so the
                    // input collection keeps its original geometry.
                    var sf = new FeatureRecord { Id = f.Id, Geometry = simp };
                    foreach (var (k, v) in f.Attributes) sf.Attributes[k] = v;
                    list.Add(sf);
                }
                else
                {
                    // The original record passes through when simplification yields nothing,
                    // matching Encode's keep-the-original rule.
                    list.Add(f);
                }
            }
            return FastMvtEncoder.Encode(layerName, list, z, x, y, extent);
        }

        return FastMvtEncoder.Encode(layerName, features, z, x, y, extent);
    }
}
