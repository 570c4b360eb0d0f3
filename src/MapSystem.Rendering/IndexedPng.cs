using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using System.Runtime.InteropServices;
using System.Text;

namespace MapSystem.Rendering;

/// <summary>
/// Palette PNG encoder for metatile slices: a tile of at most 256 distinct colours is written as an 8-bit
/// indexed PNG (colour type 3, alpha in a tRNS chunk), far smaller than an RGBA PNG.
/// </summary>
public static class IndexedPng
{
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Encodes the <paramref name="w"/>×<paramref name="h"/> region at (<paramref name="x0"/>, <paramref name="y0"/>)
    /// of premultiplied RGBA8888 pixels (<paramref name="pxLen"/> bytes at <paramref name="px"/>,
    /// <paramref name="stride"/> bytes per row). Returns null when the region holds more than 256 colours or
    /// does not lie inside the buffer, so the caller encodes a full-colour PNG instead.
    /// </summary>
    public static byte[]? TryEncode(nint px, int pxLen, int stride, int x0, int y0, int w, int h)
    {
        if (w <= 0 || h <= 0 || x0 < 0 || y0 < 0 || (long)(x0 + w) * 4 > stride
            || (long)(y0 + h - 1) * stride + (long)(x0 + w) * 4 > pxLen) return null;

        var index = new Dictionary<uint, byte>();
        var colors = new List<uint>();           // straight RGBA packed as R | G<<8 | B<<16 | A<<24
        var raw = new byte[(w + 1) * h];         // per row: filter byte 0, then one index per pixel
        var row = new byte[w * 4];
        for (int y = 0; y < h; y++)
        {
            Marshal.Copy(px + (nint)((long)(y0 + y) * stride + x0 * 4), row, 0, row.Length);
            int o = y * (w + 1) + 1;
            for (int x = 0; x < w; x++, o++)
            {
                int b = x * 4;
                byte a = row[b + 3];
                // Premultiplied to straight colour; every fully transparent pixel shares one entry.
                uint c = a == 0 ? 0u
                    : Unpremul(row[b], a) | (uint)Unpremul(row[b + 1], a) << 8 | (uint)Unpremul(row[b + 2], a) << 16 | (uint)a << 24;
                if (!index.TryGetValue(c, out byte i))
                {
                    if (colors.Count == 256) return null;
                    i = (byte)colors.Count;
                    index[c] = i;
                    colors.Add(c);
                }
                raw[o] = i;
            }
        }

        var plte = new byte[colors.Count * 3];
        var trns = new byte[colors.Count];
        int lastTranslucent = -1;
        for (int i = 0; i < colors.Count; i++)
        {
            uint c = colors[i];
            plte[i * 3] = (byte)c;
            plte[i * 3 + 1] = (byte)(c >> 8);
            plte[i * 3 + 2] = (byte)(c >> 16);
            trns[i] = (byte)(c >> 24);
            if (trns[i] != 255) lastTranslucent = i;
        }

        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8;  // bit depth
        ihdr[9] = 3;  // colour type: indexed

        using var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, leaveOpen: true)) z.Write(raw);

        using var png = new MemoryStream();
        png.Write(Signature);
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "PLTE", plte);
        // tRNS lists alphas up to the last entry that is not opaque; later entries default to opaque.
        if (lastTranslucent >= 0) Chunk(png, "tRNS", trns.AsSpan(0, lastTranslucent + 1));
        Chunk(png, "IDAT", idat.GetBuffer().AsSpan(0, (int)idat.Length));
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static byte Unpremul(byte v, byte a) => a == 255 ? v : (byte)Math.Min(255, (v * 255 + a / 2) / a);

    private static void Chunk(Stream s, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        s.Write(len);
        var typeAndData = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type, typeAndData);
        data.CopyTo(typeAndData.AsSpan(4));
        s.Write(typeAndData);
        Span<byte> crc = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32.HashToUInt32(typeAndData));
        s.Write(crc);
    }
}
