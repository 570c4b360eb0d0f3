/*
 * Serialises an RGBA buffer into one little-endian classic TIFF with a single uncompressed strip,
 * plus GeoTIFF tags that place it on a bounding box. The byte layout is computed up front: the
 * 8-byte header, then the IFD, then the BitsPerSample, pixel-scale, tiepoint and GeoKey blobs,
 * then the pixels. Every offset written into the IFD is therefore known before any byte is
 * written. The whole file is built in one array and returned; nothing is written to disk.
 */
namespace MapSystem.DataStores.Files.Raster;

using MapSystem.Core.Domain;
using System.Buffers.Binary;

/// <summary>
/// Basit GeoTIFF üretici (klasik TIFF, LE, tek IFD, tek strip, sıkıştırmasız RGBA).
/// Coğrafi referans: ModelPixelScale + ModelTiepoint; CRS = GeographicTypeGeoKey
/// (4326/4269/4258) ya da ProjectedCSTypeGeoKey.
/// </summary>
public static class GeoTiffWriter
{
    /// <summary>
    /// TIFF field type codes used in IFD entries; TypeSize maps them to byte widths.
    /// </summary>
    private const ushort TShort = 3, TLong = 4, TDouble = 12, TAscii = 2;

    public static byte[] Write(byte[] rgba, int width, int height, BoundingBox bbox, int epsg)
    {
        if (rgba.Length < width * height * 4)
            throw new ArgumentException("rgba buffer too small");

        // Pixel sizes in bbox units; a 0..10 × 0..5 box at 100×50 pixels gives dx = dy = 0.1.
        double dx = (bbox.MaxX - bbox.MinX) / width;
        double dy = (bbox.MaxY - bbox.MinY) / height;

        double[] scale = { dx, dy, 0.0 };
        // Ties raster (0,0) to the top-left corner (MinX, MaxY); the reader rebuilds a north-up
        // transform from this by negating the y scale.
        double[] tie = { 0, 0, 0, bbox.MinX, bbox.MaxY, 0 };

        // GeoKeyDirectory (v1.1.0, KeyCount = entries.Count/4)
        bool geographic = epsg is 4326 or 4269 or 4258;
        // The header is version 1, revision 1.0, and a key count that is patched later. The model
        // type key gets 2 for geographic codes and 1 for projected ones, and the raster type is 1.
        var gk = new List<ushort> { 1, 1, 0, 0,
            1024, 0, 1, geographic ? (ushort)2 : (ushort)1,
            1025, 0, 1, 1 };
        if (geographic)
            gk.AddRange(new ushort[] { 2048, 0, 1, (ushort)epsg });
        else
            gk.AddRange(new ushort[] { 3072, 0, 1, (ushort)epsg });
        // Each key is four shorts, so with the three keys here the count is (16 − 4) / 4 = 3.
        gk[3] = (ushort)((gk.Count - 4) / 4);

        // (tag, type, count, inline değer ya da veri offset'i)
        var bits = new ushort[] { 8, 8, 8, 8 };
        var entries = new List<(ushort tag, ushort type, uint count, uint value, byte[]? blob)>();

        int rawLen = width * height * 4;
        var bpsBlob = ToBytes(bits);
        var scaleBlob = ToBytes(scale);
        var tieBlob = ToBytes(tie);
        var gkBlob = ToBytes(gk.ToArray());

        // Layout: header(8) + ifd + data blobs + image
        int entryCount = 14;
        int ifdStart = 8;
        // Count field, 12 bytes per entry, and the next-IFD offset: 2 + 168 + 4 = 174. The first
        // blob therefore starts at 182, and after 8 + 24 + 48 + 32 blob bytes the pixels start at
        // 294.
        int ifdSize = 2 + entryCount * 12 + 4;
        uint offBps = (uint)(ifdStart + ifdSize);
        uint offScale = offBps + (uint)bpsBlob.Length;
        uint offTie = offScale + (uint)scaleBlob.Length;
        uint offGk = offTie + (uint)tieBlob.Length;
        uint offImg = offGk + (uint)gkBlob.Length;

        void Add(ushort tag, ushort type, uint count, uint value) => entries.Add((tag, type, count, value, null));

        Add(256, TLong, 1, (uint)width);
        Add(257, TLong, 1, (uint)height);
        Add(258, TShort, 4, offBps);
        Add(259, TShort, 1, 1); // no compression
        Add(262, TShort, 1, 2); // PhotometricInterpretation = RGB
        Add(273, TLong, 1, offImg);
        Add(277, TShort, 1, 4); // SamplesPerPixel
        Add(278, TLong, 1, (uint)height);
        Add(279, TLong, 1, (uint)rawLen);
        Add(284, TShort, 1, 1); // PlanarConfiguration = chunky
        Add(338, TShort, 1, 2); // ExtraSamples = unassociated alpha
        Add(33550, TDouble, 3, offScale);
        Add(33922, TDouble, 6, offTie);
        Add(34735, TShort, (uint)gk.Count, offGk);

        // TIFF readers expect IFD entries in ascending tag order.
        entries.Sort((a, b) => a.tag.CompareTo(b.tag));

        var file = new byte[offImg + rawLen];
        file[0] = 0x49; file[1] = 0x49; // "II"
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(2), 42);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(4), (uint)ifdStart);

        int p = ifdStart;
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(p), (ushort)entries.Count); p += 2;
        foreach (var e in entries)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(p), e.tag); p += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(p), e.type); p += 2;
            BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(p), e.count); p += 4;
            // Only a lone SHORT is written as 16 bits, left-justified in the 4-byte slot; LONG
            // values and offsets to out-of-line data use the full 32 bits.
            if (e.count * TypeSize(e.type) <= 4 && e.type == TShort && e.count == 1)
                BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(p), (ushort)e.value);
            else
                BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(p), e.value);
            p += 4;
        }
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(p), 0); // no next IFD

        bpsBlob.CopyTo(file, (int)offBps);
        scaleBlob.CopyTo(file, (int)offScale);
        tieBlob.CopyTo(file, (int)offTie);
        gkBlob.CopyTo(file, (int)offGk);
        Array.Copy(rgba, 0, file, (int)offImg, rawLen);
        return file;
    }

    /// <summary>
    /// ASCII and unknown type codes count as one byte.
    /// </summary>
    private static uint TypeSize(ushort t) => t switch { TShort => 2, TLong => 4, TDouble => 8, TAscii => 1, _ => 1 };

    private static byte[] ToBytes(ushort[] a)
    {
        var b = new byte[a.Length * 2];
        for (int i = 0; i < a.Length; i++)
            BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(i * 2), a[i]);
        return b;
    }

    private static byte[] ToBytes(double[] a)
    {
        var b = new byte[a.Length * 8];
        for (int i = 0; i < a.Length; i++)
            BinaryPrimitives.WriteDoubleLittleEndian(b.AsSpan(i * 8), a[i]);
        return b;
    }
}
