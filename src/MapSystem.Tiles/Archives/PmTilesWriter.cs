using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;

namespace MapSystem.Tiles.Archives;

/// <summary>Writes a PMTiles v3 archive with gzip-compressed tiles, directories and metadata; identical tile content
/// is stored once.</summary>
public sealed class PmTilesWriter : IDisposable
{
    /// <summary>
    /// The root directory plus the 127-byte header must fit the first 16384 bytes a reader fetches:
    /// 127 + 16257 = 16384.
    /// </summary>
    private const int HeaderSize = 127, RootBudget = 16257;
    private const byte CompressionGzip = 2, TileTypeMvt = 1;

    // Tiles stream into a temporary spill file as they arrive, so memory stays flat on large archives.
    // Keyed by tile id, so the directory comes out ascending and without duplicate ids.
    private readonly FileStream _spill = new(Path.Combine(Path.GetTempPath(), $"pmtw-{Guid.NewGuid():N}.bin"),
        FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);
    private readonly SortedDictionary<ulong, (ulong Offset, ulong Length)> _tiles = [];
    private readonly Dictionary<UInt128, (ulong Offset, ulong Length)> _byHash = [];   // content hash → stored blob
    private int _minZoom = int.MaxValue, _maxZoom = int.MinValue;

    public int TileCount => _tiles.Count;
    public int UniqueTileCount => _byHash.Count;   // less than TileCount when identical tiles were deduplicated

    public void AddTile(int z, int x, int y, byte[] mvt)
    {
        if (mvt.Length == 0) return;   // empty tiles are not stored
        // The hash is taken over uncompressed bytes, so a gzipped and a plain copy of the same
        // tile share one blob.
        var uncompressed = TileGzip.IsGzip(mvt) ? TileGzip.Decompress(mvt) : mvt;
        var hash = XxHash128.HashToUInt128(uncompressed);
        if (!_byHash.TryGetValue(hash, out var slot))
        {
            var gz = TileGzip.IsGzip(mvt) ? mvt : TileGzip.Compress(mvt);
            // Offsets are relative to the start of the tile data section, which the spill file
            // becomes verbatim.
            slot = ((ulong)_spill.Position, (ulong)gz.Length);
            _spill.Write(gz);
            _byHash[hash] = slot;
        }
        _tiles[PMTiles.ZxyToTileId(z, x, y)] = slot;   // a later tile for the same id replaces the earlier one
        _minZoom = Math.Min(_minZoom, z);
        _maxZoom = Math.Max(_maxZoom, z);
    }

    private readonly record struct Entry(ulong TileId, ulong Offset, ulong Length, uint RunLength);

    public void WriteTo(Stream output, string name, IEnumerable<string> vectorLayers,
        (double W, double S, double E, double N) bounds)
    {
        if (_tiles.Count == 0) throw new InvalidOperationException("No tiles to write.");

        // Consecutive ids that share one blob merge into a run; the archive stays clustered only while blobs
        // appear on disk in directory order.
        var entries = new List<Entry>();
        var clustered = true;
        ulong nextOffset = 0;
        foreach (var (id, (off, len)) in _tiles)
        {
            // A run extends only when the next id is exactly one past the run's end and points at
            // the same blob.
            if (entries.Count > 0 && entries[^1].Offset == off && entries[^1].TileId + entries[^1].RunLength == id)
                entries[^1] = entries[^1] with { RunLength = entries[^1].RunLength + 1 };
            else
            {
                // Only blobs at or beyond the highest offset seen advance the cursor; a gap or a
                // step back clears clustered, while a reused earlier blob leaves it set.
                if (off >= nextOffset) { if (off != nextOffset) clustered = false; nextOffset = off + len; }
                entries.Add(new Entry(id, off, len, 1));
            }
        }

        // The root directory must fit RootBudget; otherwise entries are split into leaf directories.
        var rootGz = Gzip(SerializeDirectory(entries));
        byte[] leavesSection = [], rootGzFinal;
        if (rootGz.Length <= RootBudget)
            rootGzFinal = rootGz;
        else
        {
            // Entries per leaf start at 4096 and double until the root of leaf pointers fits the
            // budget, so more entries per leaf means fewer root entries.
            var entriesPerLeaf = 4096;
            while (true)
            {
                using var leaves = new MemoryStream();
                var rootEntries = new List<Entry>();
                for (var i = 0; i < entries.Count; i += entriesPerLeaf)
                {
                    var gz = Gzip(SerializeDirectory(entries.GetRange(i, Math.Min(entriesPerLeaf, entries.Count - i))));
                    // RunLength 0 marks this root entry as a pointer to a leaf directory rather
                    // than a tile.
                    rootEntries.Add(new Entry(entries[i].TileId, (ulong)leaves.Position, (ulong)gz.Length, 0));
                    leaves.Write(gz);
                }
                rootGzFinal = Gzip(SerializeDirectory(rootEntries));
                if (rootGzFinal.Length <= RootBudget) { leavesSection = leaves.ToArray(); break; }
                entriesPerLeaf *= 2;
            }
        }

        var meta = new Dictionary<string, object>
        {
            ["name"] = name, ["format"] = "pbf", ["type"] = "overlay",
            ["minzoom"] = _minZoom.ToString(), ["maxzoom"] = _maxZoom.ToString(),
            ["bounds"] = FormattableString.Invariant($"{bounds.W},{bounds.S},{bounds.E},{bounds.N}"), ["generator"] = "MapSystem",
            ["vector_layers"] = vectorLayers.Select(v => new Dictionary<string, object> { ["id"] = v, ["fields"] = new Dictionary<string, string>() }).ToArray(),
        };
        var metaGz = Gzip(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(meta));
        // Flushed so that the spill length written to the header matches the bytes copied out
        // below.
        _spill.Flush();

        // ── Header: 127 bytes, all little-endian. Sections follow in the order root, metadata, leaves, tile data.
        var rootOff = (ulong)HeaderSize; var metaOff = rootOff + (ulong)rootGzFinal.Length;
        var leafOff = metaOff + (ulong)metaGz.Length; var dataOff = leafOff + (ulong)leavesSection.Length;
        var header = new byte[HeaderSize];

        void U64(int off, ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(off, 8), v);
        // Coordinates are stored as degrees times 1e7 in a signed 32-bit value, e.g. 13.4 becomes
        // 134000000.
        void I32E7(int lo, double deg) => BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(lo, 4), (int)Math.Round(deg * 1e7));

        "PMTiles"u8.CopyTo(header);
        header[7] = 3;
        U64(8, rootOff); U64(16, (ulong)rootGzFinal.Length);
        U64(24, metaOff); U64(32, (ulong)metaGz.Length);
        U64(40, leafOff); U64(48, (ulong)leavesSection.Length);
        U64(56, dataOff); U64(64, (ulong)_spill.Length);
        U64(72, (ulong)_tiles.Count);
        U64(80, (ulong)entries.Count);
        U64(88, (ulong)_byHash.Count);
        header[96] = (byte)(clustered ? 1 : 0); header[97] = CompressionGzip; header[98] = CompressionGzip;
        header[99] = TileTypeMvt; header[100] = (byte)_minZoom; header[101] = (byte)_maxZoom;
        I32E7(102, bounds.W); I32E7(106, bounds.S); I32E7(110, bounds.E); I32E7(114, bounds.N);
        // The center zoom is the minimum zoom, and the center point lies midway between the
        // bounds.
        header[118] = (byte)_minZoom;
        I32E7(119, (bounds.W + bounds.E) / 2); I32E7(123, (bounds.S + bounds.N) / 2);

        output.Write(header);
        output.Write(rootGzFinal); output.Write(metaGz); output.Write(leavesSection);
        // Rewinding before the copy is required because AddTile leaves the position at the end of
        // the spill file.
        _spill.Position = 0; _spill.CopyTo(output);
    }

    /// <summary>
    /// The spill file is opened with DeleteOnClose, so disposing also removes it.
    /// </summary>
    public void Dispose() => _spill.Dispose();

    // Directory: entry count, then delta-encoded tile ids, run lengths, lengths and offsets as varints
    // (offset 0 = directly after the previous entry, otherwise offset + 1).
    private static byte[] SerializeDirectory(IReadOnlyList<Entry> entries)
    {
        using var ms = new MemoryStream();
        WriteVarint(ms, (ulong)entries.Count);
        ulong lastId = 0;
        foreach (var e in entries)
        {
            WriteVarint(ms, e.TileId - lastId); lastId = e.TileId;
        }
        foreach (var e in entries) WriteVarint(ms, e.RunLength);
        foreach (var e in entries) WriteVarint(ms, e.Length);
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // Writing 0 for a contiguous entry saves bytes; a stored offset is shifted by one so
            // that a real offset of 0 stays distinct from the marker.
            if (i > 0 && e.Offset == entries[i - 1].Offset + entries[i - 1].Length)
            { WriteVarint(ms, 0); continue; }
            WriteVarint(ms, e.Offset + 1);
        }
        return ms.ToArray();
    }

    // Unsigned little-endian base-128 varint.
    internal static void WriteVarint(Stream s, ulong v)
    {
        // Writes seven bits per byte, lowest first, with the high bit set on every byte but the
        // last; e.g. 300 becomes 0xAC 0x02.
        while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; }
        s.WriteByte((byte)v);
    }

    private static byte[] Gzip(byte[] raw)
    {
        using var ms = new MemoryStream();
        using (var z = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
        return ms.ToArray();
    }
}
