using System.Buffers.Binary;
using System.IO.Compression;
using Microsoft.Win32.SafeHandles;

namespace MapSystem.Tiles.Archives;

/// <summary>PMTiles v3 addressing: tile ids along a Hilbert curve, zoom level by zoom level.</summary>
public static class PMTiles
{
    /// <summary>
    /// Tile id of z/x/y: the tile count of all lower zoom levels, plus the tile's position on the
    /// Hilbert curve of its level (0/0/0 is 0, the four z1 tiles are 1..4).
    /// </summary>
    public static ulong ZxyToTileId(int z, int x, int y)
    {
        ulong acc = ((1UL << (2 * z)) - 1) / 3, n = 1UL << z, tx = (ulong)x, ty = (ulong)y, d = 0;
        for (var s = n / 2; s > 0; s /= 2)
        {
            ulong rx = (tx & s) > 0 ? 1UL : 0, ry = (ty & s) > 0 ? 1UL : 0;
            d += s * s * ((3 * rx) ^ ry);
            if (ry == 0)
            {
                if (rx == 1) { tx = n - 1 - tx; ty = n - 1 - ty; }
                (tx, ty) = (ty, tx);
            }
        }
        return acc + d;
    }
}

/// <summary>Reads tiles from a PMTiles v3 archive: header, root and leaf directories, tile data.</summary>
public sealed class PmTilesArchive : ITileArchive
{
    private readonly record struct Entry(ulong TileId, ulong Offset, ulong Length, uint RunLength);

    private readonly SafeFileHandle _file;
    private readonly ulong _leafOffset, _dataOffset;
    private readonly byte _internalCompression;
    private readonly Entry[] _root;

    /// <summary>Opens the archive and reads its header and root directory; throws <see cref="InvalidDataException"/> for a file that is not PMTiles v3.</summary>
    public PmTilesArchive(string path)
    {
        _file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var header = Read(0, 127);
        if (!header.AsSpan(0, 7).SequenceEqual("PMTiles"u8) || header[7] != 3)
        {
            _file.Dispose();
            throw new InvalidDataException($"'{path}' is not a PMTiles v3 archive.");
        }
        ulong U64(int off) => BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(off, 8));
        _leafOffset = U64(40);
        _dataOffset = U64(56);
        _internalCompression = header[97];
        _root = Directory(U64(8), U64(16));
    }

    /// <inheritdoc />
    public Task<byte[]> GetTileAsync(int z, int x, int y, CancellationToken ct = default)
    {
        var id = PMTiles.ZxyToTileId(z, x, y);
        var dir = _root;
        // A directory entry with run length 0 points at a leaf directory; leaves nest at most a few levels.
        for (var depth = 0; depth < 4; depth++)
        {
            ct.ThrowIfCancellationRequested();
            var i = Array.FindLastIndex(dir, e => e.TileId <= id);
            if (i < 0) break;
            var e = dir[i];
            if (e.RunLength > 0)
                return Task.FromResult(id < e.TileId + e.RunLength ? Read(_dataOffset + e.Offset, (int)e.Length) : []);
            dir = Directory(_leafOffset + e.Offset, e.Length);
        }
        return Task.FromResult(Array.Empty<byte>());
    }

    /// <inheritdoc />
    public void Dispose() => _file.Dispose();

    private byte[] Read(ulong offset, int length)
    {
        var buffer = new byte[length];
        var read = 0;
        while (read < length)
        {
            var n = RandomAccess.Read(_file, buffer.AsSpan(read), (long)offset + read);
            if (n == 0) throw new EndOfStreamException("PMTiles archive is truncated.");
            read += n;
        }
        return buffer;
    }

    /// <summary>
    /// Decodes a directory: entry count, then delta-encoded tile ids, run lengths, lengths and
    /// offsets as varints (offset 0 after the first entry = right after the previous entry).
    /// </summary>
    private Entry[] Directory(ulong offset, ulong length)
    {
        var raw = Read(offset, (int)length);
        raw = _internalCompression switch
        {
            0 or 1 => raw,
            2 => TileGzip.Decompress(raw),
            var c => throw new NotSupportedException($"PMTiles internal compression {c} is not supported."),
        };
        var pos = 0;
        ulong Varint()
        {
            ulong v = 0;
            for (var shift = 0; ; shift += 7)
            {
                var b = raw[pos++];
                v |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) return v;
            }
        }
        var entries = new Entry[Varint()];
        ulong id = 0;
        for (var i = 0; i < entries.Length; i++) entries[i] = entries[i] with { TileId = id += Varint() };
        for (var i = 0; i < entries.Length; i++) entries[i] = entries[i] with { RunLength = (uint)Varint() };
        for (var i = 0; i < entries.Length; i++) entries[i] = entries[i] with { Length = Varint() };
        for (var i = 0; i < entries.Length; i++)
        {
            var v = Varint();
            entries[i] = entries[i] with
            {
                Offset = v == 0 && i > 0 ? entries[i - 1].Offset + entries[i - 1].Length : v - 1,
            };
        }
        return entries;
    }
}
