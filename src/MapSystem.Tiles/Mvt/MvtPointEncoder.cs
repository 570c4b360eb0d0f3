namespace MapSystem.Tiles.Mvt;

/// <summary>
/// Hand-rolled minimal MVT v2 encoder that writes a *single* tile layer
/// holding one point feature with all the given points. Emitting the few
/// tile commands we actually need directly avoids going through
/// NetTopologySuite.IO.VectorTiles.
///
/// MVT v2 commands we need
/// -----------------------
///   cmd = (id &amp; 0x7) | (count &lt;&lt; 3)
///   Point geometry:   <c>[MoveTo(1), id=1, count=n]([zigzag dx][zigzag dy])×n</c>
///   Layer wrapper:    <c>tag (field, wire)</c> encoded inline.
///
/// The Feature, Layer and Tile protobuf messages are hand-crafted and
/// wrapped around each other manually.
/// </summary>
public static class MvtPointEncoder
{
    /// <param name="pts">Tile-space coordinates already in 0..extent.</param>
    /// <param name="extent">Tile extent (must match the tile grid).</param>
    public static byte[] Encode(string layerName, IReadOnlyList<(int x, int y)> pts, uint extent = 4096)
    {
        if (pts.Count == 0) return Array.Empty<byte>();

        // Per-feature geometry inner bytes.
        var geom = new List<byte>(pts.Count * 3);
        // A single MoveTo carries every point as one multipoint feature, e.g. 3 points give (1 &
        // 7) | (3 << 3) = 25; checked turns a count too large for the header into an overflow
        // exception instead of a wrong command.
        WriteVarint(geom, checked((uint)((MoveToCmd & MvtCmdIdMask) | (pts.Count << MvtCmdCountShift))));
        // Deltas start from (0,0), so the first point is written as absolute tile coordinates.
        int prevX = 0, prevY = 0;
        for (int p = 0; p < pts.Count; p++)
        {
            var (x, y) = pts[p];
            // Zigzag maps signed deltas to small unsigned values, e.g. -1 gives 1 and 1 gives 2,
            // keeping varints short.
            WriteVarint(geom, ZigZag(x - prevX));
            WriteVarint(geom, ZigZag(y - prevY));
            prevX = x; prevY = y;
        }

        // Layer wrapper that contains exactly one Feature (all the points).
        var layerFeatures = new List<byte>(geom.Count + 8);
        // Feature.type = POINT (1)
        WriteTag(layerFeatures, FeatureTypeField, WireVarint);
        WriteVarint(layerFeatures, GeomTypePoint);
        // Feature.geometry
        WriteTag(layerFeatures, FeatureGeometryField, WireLengthDelimited);
        // Length-delimited fields need their byte length before the payload, which is why each
        // message is built fully in its own buffer before wrapping.
        WriteVarint(layerFeatures, checked((uint)geom.Count));
        layerFeatures.AddRange(geom);

        // Layer payload
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(layerName);
        var layer = new List<byte>(layerFeatures.Count + nameBytes.Length + 16);
        // Layer.version = 2
        WriteTag(layer, LayerVersionField, WireVarint);
        // Version 2 is declared because the command and zigzag encoding here follow the MVT v2
        // geometry rules.
        WriteVarint(layer, 2);
        // Layer.name
        WriteTag(layer, LayerNameField, WireLengthDelimited);
        WriteVarint(layer, checked((uint)nameBytes.Length));
        layer.AddRange(nameBytes);
        // Layer.feature
        WriteTag(layer, LayerFeatureField, WireLengthDelimited);
        WriteVarint(layer, checked((uint)layerFeatures.Count));
        layer.AddRange(layerFeatures);
        // Layer.extent
        WriteTag(layer, LayerExtentField, WireVarint);
        WriteVarint(layer, extent);

        // Tile wrapper
        var tile = new List<byte>(layer.Count + 8);
        // Tile.layers
        WriteTag(tile, TileLayersField, WireLengthDelimited);
        WriteVarint(tile, checked((uint)layer.Count));
        tile.AddRange(layer);

        return tile.ToArray();
    }

    // -- Protobuf wire format helpers --
    //
    // Encoded as named constants so the protobuf wire-type ↔ field-number
    // pairs are visible at the call site. These match the MVT v2
    // vector_tile.proto schema.

    private const uint MvtCmdIdMask = 0x7u;       // ID = 1:* (cmd & 0x7)
    private const int  MvtCmdCountShift = 3;       // count is stored as (id | (count << 3))

    private const int FeatureTypeField     = 3; // Mapbox.VectorTile.Feature.type
    private const int FeatureGeometryField = 4; // Mapbox.VectorTile.Feature.geometry
    private const int LayerVersionField     = 15; // Mapbox.VectorTile.Layer.version
    private const int LayerNameField        = 1;  // Mapbox.VectorTile.Layer.name
    private const int LayerFeatureField     = 2;  // Mapbox.VectorTile.Layer.feature
    private const int LayerExtentField      = 5;  // Mapbox.VectorTile.Layer.extent
    private const int TileLayersField       = 3;  // Mapbox.VectorTile.Tile.layers
    private const int MoveToCmd             = 1;
    private const int GeomTypePoint          = 1;

    private const int WireVarint          = 0;
    private const int WireLengthDelimited = 2;

    /// <summary>
    /// The tag packs field number and wire type, e.g. field 3 length-delimited gives (3 &lt;&lt; 3)
    /// | 2 = 26.
    /// </summary>
    private static void WriteTag(List<byte> b, int field, int wire) =>
        WriteVarint(b, unchecked((uint)((field << 3) | wire)));

    private static void WriteVarint(List<byte> b, uint v)
    {
        // Emits 7 bits per byte, low bits first, with the high bit marking continuation; e.g. 300
        // becomes 0xAC 0x02.
        while (v >= 0x80) { b.Add((byte)(v | 0x80)); v >>= 7; }
        b.Add((byte)v);
    }

    /// <summary>
    /// The arithmetic right shift spreads the sign bit, so negatives map to odd values and
    /// non-negatives to even.
    /// </summary>
    private static uint ZigZag(int n) => unchecked((uint)((n << 1) ^ (n >> 31)));
}
