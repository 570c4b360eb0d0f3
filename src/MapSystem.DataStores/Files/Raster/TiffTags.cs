namespace MapSystem.DataStores.Files.Raster;

using System.Buffers.Binary;

/// <summary>
/// Klasik TIFF'in (II/MM) ilk IFD'sinden boyut ve GeoTIFF etiketleri: ModelPixelScale,
/// ModelTiepoint, ModelTransformation ve GeoKeyDirectory'deki EPSG kodu. Piksel çözmez.
/// </summary>
public sealed class TiffTags
{
    /// <summary>ImageWidth (256).</summary>
    public int Width { get; private set; }
    /// <summary>ImageLength (257).</summary>
    public int Height { get; private set; }
    /// <summary>ModelPixelScaleTag (33550): x, y, z scale; null when absent.</summary>
    public double[]? PixelScale { get; private set; }
    /// <summary>ModelTiepointTag (33922): raster i, j, k then model x, y, z per tie point; null when absent.</summary>
    public double[]? Tiepoint { get; private set; }
    /// <summary>ModelTransformationTag (34264): row-major 4x4 matrix; null when absent.</summary>
    public double[]? ModelTransformation { get; private set; }
    /// <summary>ProjectedCSTypeGeoKey, else GeographicTypeGeoKey; null when neither names an EPSG code.</summary>
    public int? Epsg { get; private set; }

    /// <summary>Reads the tags of the first image; throws <see cref="InvalidDataException"/> for a non-TIFF stream.</summary>
    public static TiffTags Read(Stream s)
    {
        var head = new byte[8];
        s.ReadExactly(head);
        bool le = head[0] == 'I' && head[1] == 'I';
        if (!le && !(head[0] == 'M' && head[1] == 'M'))
            throw new InvalidDataException("Not a TIFF file.");
        ushort U16(ReadOnlySpan<byte> b) => le ? BinaryPrimitives.ReadUInt16LittleEndian(b) : BinaryPrimitives.ReadUInt16BigEndian(b);
        uint U32(ReadOnlySpan<byte> b) => le ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b);
        if (U16(head.AsSpan(2)) != 42)
            throw new InvalidDataException("Only classic TIFF is supported.");

        s.Position = U32(head.AsSpan(4));
        var countBytes = new byte[2];
        s.ReadExactly(countBytes);
        var ifd = new byte[U16(countBytes) * 12];
        s.ReadExactly(ifd);

        var tags = new TiffTags();
        double[]? geoKeys = null;
        for (int p = 0; p < ifd.Length; p += 12)
        {
            var e = ifd.AsSpan(p, 12);
            ushort tag = U16(e), type = U16(e[2..]);
            uint count = U32(e[4..]);
            if (tag is not (256 or 257 or 33550 or 33922 or 34264 or 34735))
                continue;
            int size = type switch { 3 => 2, 4 => 4, 11 => 4, 12 => 8, _ => 1 };
            // Values of up to four bytes stand in the entry itself; longer ones at the offset it holds.
            var data = new byte[size * count];
            if (data.Length <= 4)
                e.Slice(8, data.Length).CopyTo(data);
            else
            {
                long back = s.Position;
                s.Position = U32(e[8..]);
                s.ReadExactly(data);
                s.Position = back;
            }
            var values = new double[count];
            for (int i = 0; i < count; i++)
            {
                var v = data.AsSpan(i * size);
                values[i] = type switch
                {
                    3 => U16(v),
                    4 => U32(v),
                    11 => BitConverter.Int32BitsToSingle((int)U32(v)),
                    12 => BitConverter.Int64BitsToDouble(le ? BinaryPrimitives.ReadInt64LittleEndian(v) : BinaryPrimitives.ReadInt64BigEndian(v)),
                    _ => v[0],
                };
            }
            switch (tag)
            {
                case 256: tags.Width = (int)values[0]; break;
                case 257: tags.Height = (int)values[0]; break;
                case 33550: tags.PixelScale = values; break;
                case 33922: tags.Tiepoint = values; break;
                case 34264: tags.ModelTransformation = values; break;
                case 34735: geoKeys = values; break;
            }
        }
        tags.Epsg = EpsgOf(geoKeys);
        return tags;
    }

    // GeoKeyDirectory: a 4-short header (the 4th is the key count), then id, location, count, value
    // per key. Only keys held inline (location 0) with a real code (not 0 or 32767 user-defined) count.
    private static int? EpsgOf(double[]? keys)
    {
        if (keys is null || keys.Length < 4)
            return null;
        int? projected = null, geographic = null;
        for (int k = 1; k <= (int)keys[3] && k * 4 + 3 < keys.Length; k++)
        {
            int id = (int)keys[k * 4], location = (int)keys[k * 4 + 1], value = (int)keys[k * 4 + 3];
            if (location != 0 || value is 0 or 32767)
                continue;
            if (id == 3072) projected = value;
            else if (id == 2048) geographic = value;
        }
        return projected ?? geographic;
    }
}
