using MapSystem.Core.Domain;

namespace MapSystem.Rendering;

/// <summary>
/// Per-zoom decimated point sets (at most one point per grid cell) with a bucket index for fast bbox
/// queries, persisted in a small binary .ovr format.
/// </summary>
public sealed class PointOverview
{
    private readonly int _minZ;
    private readonly int _maxZ;
    private readonly double[][] _xs;
    private readonly double[][] _ys;
    private readonly Bucketing[] _idx;

    private PointOverview(int minZ, int maxZ, double[][] xs, double[][] ys)
    {
        _minZ = minZ;
        _maxZ = maxZ;
        _xs = xs;
        _ys = ys;
        _idx = new Bucketing[xs.Length];
        for (int i = 0; i < xs.Length; i++) _idx[i] = Bucketing.Build(xs[i], ys[i]);
    }

    public int MinZoom => _minZ;
    public int MaxZoom => _maxZ;
    public int PointCount(int zoom) => _xs[LevelIndex(zoom)].Length;
    /// <summary>
    /// Zooms outside the built range use the nearest level instead of failing.
    /// </summary>
    private int LevelIndex(int zoom) => Math.Clamp(zoom, _minZ, _maxZ) - _minZ;

    /// <summary>Number of grid cells per axis at zoom z for cells of ~decimatePx pixels.</summary>
    private static double CellsPerAxis(int z, double decimatePx) => Math.Pow(2, z) * 256.0 / decimatePx;
    private static long CellKey(double lon, double lat, double cpa)
    {
        long cx = (long)((lon + 180.0) / 360.0 * cpa);
        long cy = (long)((90.0 - lat) / 180.0 * cpa);
        // The low 32 bits hold cy and the high bits hold cx, so cells in different columns get
        // distinct keys as long as the counts fit in 32 bits.
        return (cx << 32) ^ (cy & 0xFFFFFFFFL);
    }

    /// <summary>
    /// Build from a stream of centroid points. Streaming: dedup per level only; only the survivors
    /// are materialized. Memory is O(distinct survivors at maxZ), not O(source rows).
    /// </summary>
    public static async Task<PointOverview> BuildAsync(
        IAsyncEnumerable<(double x, double y)> points, int minZ, int maxZ, double decimatePx, CancellationToken ct = default)
    {
        // A reversed range is swapped rather than rejected.
        if (maxZ < minZ) (minZ, maxZ) = (maxZ, minZ);
        int levels = maxZ - minZ + 1;
        var xs = new double[levels][];
        var ys = new double[levels][];

        // Stream the finest level.
        double cpaMax = CellsPerAxis(maxZ, decimatePx);
        var seenMax = new HashSet<long>();
        var fx = new List<double>(1 << 16); var fy = new List<double>(1 << 16);
        await foreach (var (x, y) in points.WithCancellation(ct))
            if (seenMax.Add(CellKey(x, y, cpaMax))) { fx.Add(x); fy.Add(y); }
        xs[levels - 1] = [.. fx]; ys[levels - 1] = [.. fy];

        // Coarser levels re-downsample from the (already small) next-finer level.
        for (int z = maxZ - 1; z >= minZ; z--)
        {
            int li = z - minZ;
            double cpa = CellsPerAxis(z, decimatePx);
            var seen = new HashSet<long>();
            var px = xs[li + 1]; var py = ys[li + 1];
            var ox = new List<double>(px.Length / 2 + 8); var oy = new List<double>(px.Length / 2 + 8);
            for (int i = 0; i < px.Length; i++)
                if (seen.Add(CellKey(px[i], py[i], cpa))) { ox.Add(px[i]); oy.Add(py[i]); }
            xs[li] = [.. ox]; ys[li] = [.. oy];
        }
        return new PointOverview(minZ, maxZ, xs, ys);
    }

    /// <summary>Points at zoom <paramref name="zoom"/> inside <paramref name="bbox"/> (axis-aligned boxes only).</summary>
    public (List<double> Xs, List<double> Ys) Query(int zoom, BoundingBox bbox)
    {
        int li = LevelIndex(zoom);
        return _idx[li].Query(_xs[li], _ys[li], bbox.MinX, bbox.MinY, bbox.MaxX, bbox.MaxY);
    }

    /// <summary>
    /// Uniform in-memory bucket grid for fast bbox queries; rebuilt whenever an overview is built or loaded.
    /// </summary>
    private sealed class Bucketing
    {
        private readonly int _b;             // buckets per axis
        private readonly int[] _offsets;     // CSR over linear [row*b+col] spanning the world
        private readonly int[] _order;       // point indices grouped by bucket

        private Bucketing(int b, int[] offsets, int[] order)
        { _b = b; _offsets = offsets; _order = order; }

        // The grid covers the whole world: lon [-180,180) × lat [-90,90); out-of-range values clamp to the edge buckets.
        private static int Axis(double v, double lo, double span, int b)
            => Math.Clamp((int)((v - lo) / span * b), 0, b - 1);

        public static Bucketing Build(double[] xs, double[] ys)
        {
            int n = xs.Length;
            // Roughly sqrt(n) buckets per axis keeps about one point per bucket; e.g. n=10,000
            // gives a 100x100 grid, and the result is kept within 8..512.
            int b = Math.Clamp((int)Math.Sqrt(n), 8, 512);
            int buckets = b * b;
            var counts = new int[buckets + 1];
            // Counts are stored shifted by one slot, so the running sum below turns them directly
            // into start offsets.
            for (int i = 0; i < n; i++) { int cx = Axis(xs[i], -180, 360, b), cy = Axis(ys[i], -90, 180, b); counts[cy * b + cx + 1]++; }
            for (int i = 0; i < buckets; i++) counts[i + 1] += counts[i];
            // fill is a copy of the offsets that advances as each bucket's slots are filled,
            // leaving the offsets themselves unchanged.
            var order = new int[n]; var fill = (int[])counts.Clone();
            for (int i = 0; i < n; i++) { int cx = Axis(xs[i], -180, 360, b), cy = Axis(ys[i], -90, 180, b); order[fill[cy * b + cx]++] = i; }
            return new Bucketing(b, counts, order);
        }

        public (List<double> Xs, List<double> Ys) Query(double[] xs, double[] ys, double minX, double minY, double maxX, double maxY)
        {
            var ox = new List<double>(256);
            var oy = new List<double>(256);
            int cx0 = Axis(minX, -180, 360, _b), cx1 = Axis(maxX, -180, 360, _b);
            int cy0 = Axis(minY, -90, 180, _b), cy1 = Axis(maxY, -90, 180, _b);
            for (int cy = cy0; cy <= cy1; cy++)
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    int bi = cy * _b + cx;
                    for (int k = _offsets[bi]; k < _offsets[bi + 1]; k++)
                    {
                        int i = _order[k]; double x = xs[i], y = ys[i];
                        // Edge buckets also hold clamped or partly-covered points, so each point
                        // is still tested against the exact box.
                        if (x >= minX && x <= maxX && y >= minY && y <= maxY) { ox.Add(x); oy.Add(y); }
                    }
                }
            return (ox, oy);
        }
    }

    // ---- .ovr format ----------------------------------------------------
    // magic, int32 minZ, int32 maxZ, then per level: int32 count, then count*(float64 x, float64 y).

    private const int Magic = 0x4F564D32; // "OVM2"

    public void Save(Stream s)
    {
        using var bw = new BinaryWriter(s, System.Text.Encoding.UTF8, leaveOpen: true);
        // Save and Load must keep this field order; the level count is derived from minZ and maxZ,
        // not stored.
        bw.Write(Magic); bw.Write(_minZ); bw.Write(_maxZ);
        for (int li = 0; li < _xs.Length; li++)
        {
            var px = _xs[li]; var py = _ys[li];
            bw.Write(px.Length);
            for (int i = 0; i < px.Length; i++) { bw.Write(px[i]); bw.Write(py[i]); }
        }
    }

    public static PointOverview? Load(Stream s)
    {
        using var br = new BinaryReader(s, System.Text.Encoding.UTF8, leaveOpen: true);
        if (br.ReadInt32() != Magic) return null;
        int minZ = br.ReadInt32(), maxZ = br.ReadInt32();
        int levels = maxZ - minZ + 1;
        // Limits on level count and point count reject corrupt headers before anything large is
        // allocated.
        if (levels < 1 || levels > 32) return null;
        var xs = new double[levels][]; var ys = new double[levels][];
        for (int li = 0; li < levels; li++)
        {
            // A truncated stream makes BinaryReader throw EndOfStreamException rather than return
            // null.
            int n = br.ReadInt32();
            if (n < 0 || n > 200_000_000) return null;
            var px = new double[n]; var py = new double[n];
            for (int i = 0; i < n; i++) { px[i] = br.ReadDouble(); py[i] = br.ReadDouble(); }
            xs[li] = px; ys[li] = py;
        }
        return new PointOverview(minZ, maxZ, xs, ys);
    }
}
