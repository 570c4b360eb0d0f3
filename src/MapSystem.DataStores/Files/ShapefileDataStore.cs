using System.Collections.Concurrent;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;

namespace MapSystem.DataStores.Files;

/// <summary>ESRI Shapefile read through NetTopologySuite's shapefile reader. The whole file is read
/// once and cached; query, extent and column description work on the in-memory features.</summary>
public sealed class ShapefileDataStore : IDataStore, IExtentSource
{
    // Geometries are created in WGS84 (EPSG:4326).
    private static readonly GeometryFactory Factory = new(new PrecisionModel(), 4326);
    private static readonly ConcurrentDictionary<string, Lazy<LoadedShapefile>> Cache = new();

    private readonly string _shpPath;

    public ShapefileDataStore(string shpPath) => _shpPath = shpPath;

    public DataStoreCapabilities Capabilities { get; } = new() { NativePaging = true };

    /// <summary>The shapefile is readable when the .shp exists.</summary>
    public Task<bool> TestConnectionAsync(CancellationToken ct = default) => Task.FromResult(File.Exists(_shpPath));

    /// <summary>A single-file shapefile is exactly one layer named after the file, on the geometry column.</summary>
    public Task<IReadOnlyList<DiscoveredLayer>> DiscoverLayersAsync(CancellationToken ct = default)
    {
        var name = Path.GetFileNameWithoutExtension(_shpPath);
        IReadOnlyList<DiscoveredLayer> layers = File.Exists(_shpPath)
            ? [new DiscoveredLayer(name, "geom", null, null, null)]
            : [];
        return Task.FromResult(layers);
    }

    /// <summary>dBase attribute columns with logical types inferred from the first non-null value.</summary>
    public Task<IReadOnlyList<AttributeField>> DescribeColumnsAsync(LayerConfig layer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_shpPath) || !File.Exists(_shpPath))
        {
            return Task.FromResult<IReadOnlyList<AttributeField>>([]);
        }

        var types = new Dictionary<string, string>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var g in GetOrLoad(_shpPath).Features)
        {
            foreach (var (name, value) in g.Attributes)
            {
                if (!types.TryGetValue(name, out var current))
                {
                    order.Add(name);
                    current = "string";
                }
                // A column's type is fixed by its first non-null value, and later values never
                // change it.
                if (current == "string" && value is not null)
                {
                    current = LogicalType(value);
                }
                types[name] = current;
            }
            // Scanning stops early only once every column has a non-string type; a column whose
            // values are all null stays "string" and forces a full scan.
            if (order.Count > 0 && types.Values.All(t => t != "string"))
            {
                break; // every column resolved; no need to scan the rest
            }
        }
        return Task.FromResult<IReadOnlyList<AttributeField>>(
            order.Select(n => new AttributeField { Name = n, DataType = types[n] }).ToList());
    }

    private static string LogicalType(object v) => v switch
    {
        int or short or byte => "int",
        long => "long",
        float or double or decimal => "double",
        bool => "bool",
        DateTime or DateTimeOffset => "datetime",
        _ => "string",
    };

    /// <summary>Union of the shapefile's feature bounds in WGS84; null when there are none.</summary>
    public Task<BoundingBox?> GetExtentWgs84Async(LayerConfig layer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_shpPath) || !File.Exists(_shpPath))
        {
            return Task.FromResult<BoundingBox?>(null);
        }

        var env = new Envelope();
        foreach (var g in GetOrLoad(_shpPath).Features)
        {
            ct.ThrowIfCancellationRequested();
            if (g.Geometry is not null)
            {
                env.ExpandToInclude(g.Geometry.EnvelopeInternal);
            }
        }
        return Task.FromResult<BoundingBox?>(env.IsNull
            ? null
            : new BoundingBox(env.MinX, env.MinY, env.MaxX, env.MaxY, 4326));
    }

    /// <summary>
    /// Streams the cached features, filtered through the bbox index when a bbox is given.
    /// Sequential queries yield an offset/limit window; otherwise, when more candidates than the
    /// limit remain, an evenly spaced sample of the limit's size is yielded.
    /// </summary>
    public async IAsyncEnumerable<FeatureRecord> QueryAsync(LayerConfig layer, FeatureQuery query,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_shpPath) || !File.Exists(_shpPath))
        {
            yield break;
        }

        var loaded = GetOrLoad(_shpPath);

        // The config-side maxFeatures cap applies to the layer regardless of the request.
        if (!query.IgnoreMaxFeatures && layer.Vector?.MaxFeatures is { } max && max > 0)
        {
            // A Limit of 0 is treated as unlimited further down, so an unlimited request is
            // turned into the cap.
            query.Limit = query.Limit > 0 ? Math.Min(query.Limit, max) : max;
        }

        List<FeatureRecord> source;
        if (query.Bbox is { } b)
        {
            // Envelope takes its arguments as (x1, x2, y1, y2), not as min and max corner pairs.
            var env = new Envelope(b.MinX, b.MaxX, b.MinY, b.MaxY);
            // The index returns candidates whose envelopes may only come near the box, and
            // features with null or empty geometry were never indexed, so the explicit intersects
            // test makes the result exact.
            source = loaded.Index.Query(env)
                .Where(f => f.Geometry is not null && env.Intersects(f.Geometry.EnvelopeInternal))
                .ToList();
        }
        else
        {
            source = loaded.Features.ToList();
        }

        if (query.Sequential)
        {
            // A negative Offset is clamped to 0, and a Limit of 0 means everything from the offset
            // to the end is returned.
            var end = query.Limit > 0 ? Math.Min(source.Count, Math.Max(0, query.Offset) + query.Limit) : source.Count;
            for (var i = Math.Max(0, query.Offset); i < end; i++)
            {
                ct.ThrowIfCancellationRequested();
                yield return source[i];
            }
        }
        else if (source.Count > query.Limit && query.Limit > 0)
        {
            var step = (double)source.Count / query.Limit;
            for (var i = 0; i < query.Limit; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Index i * step stays below Count because step = Count / Limit; with Count 10 and
                // Limit 4, step is 2.5 and the picks are 0, 2, 5, 7, spread evenly across the
                // candidates.
                yield return source[(int)(i * step)];
            }
        }
        else
        {
            foreach (var item in source)
            {
                ct.ThrowIfCancellationRequested();
                yield return item;
            }
        }

        // The method has no real asynchronous work, and this await only satisfies the async
        // iterator form.
        await Task.CompletedTask;
    }

    /// <summary>A shapefile has no native vector tiles.</summary>
    public Task<byte[]?> TryGetNativeMvtAsync(
        LayerConfig layer, int z, int x, int y,
        IReadOnlyList<string>? styleFields = null, CancellationToken ct = default)
        => Task.FromResult<byte[]?>(null);

    /// <summary>Pre-warms the shapefile load so the first request doesn't pay the read cost.</summary>
    public Task WarmAsync(LayerConfig layer, CancellationToken ct = default)
    {
        if (File.Exists(_shpPath))
        {
            GetOrLoad(_shpPath);
        }
        return Task.CompletedTask;
    }

    /// <summary>Nothing to release here.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Loads (and caches, keyed by path + last-write time) the whole shapefile; entries for
    /// older versions of the same path are dropped.
    /// </summary>
    private static LoadedShapefile GetOrLoad(string shpPath)
    {
        // Including the last-write time in the key means that rewriting the file on disk produces
        // a new key, so the next request reloads the file rather than serving stale features.
        var stamp = File.Exists(shpPath) ? File.GetLastWriteTimeUtc(shpPath).Ticks : 0L;
        var key = $"{shpPath}|{stamp}";
        // The Lazy ensures that concurrent first requests for the same key share a single Load
        // instead of each reading the file.
        var lazy = Cache.GetOrAdd(key, _ => new Lazy<LoadedShapefile>(() => Load(shpPath)));
        // Older stamps for this same path are evicted here, so at most the current version of each
        // file stays cached once this loop has run.
        foreach (var stale in Cache.Keys)
        {
            // The trailing "|" keeps a path that is a prefix of another path, such as a.shp versus
            // a.shp.bak, from evicting that other file's entries.
            if (stale != key && stale.StartsWith(shpPath + "|", StringComparison.Ordinal))
            {
                Cache.TryRemove(stale, out _);
            }
        }
        return lazy.Value;
    }

    /// <summary>
    /// Reads every feature and its attributes, reprojecting geometries to WGS84 with the .prj
    /// when present, and builds a bbox index over the non-empty geometries.
    /// </summary>
    private static LoadedShapefile Load(string shpPath)
    {
        var features = new List<FeatureRecord>();
        var index = new NetTopologySuite.Index.Strtree.STRtree<FeatureRecord>();
        var prjPath = Path.ChangeExtension(shpPath, ".prj");
        var prjText = File.Exists(prjPath) ? File.ReadAllText(prjPath) : null;
        using var reader = new ShapefileDataReader(shpPath, Factory);
        var header = reader.DbaseHeader;
        while (reader.Read())
        {
            var geom = reader.Geometry;
            if (geom is not null)
            {
                // .prj-driven reprojection to WGS84
                MapSystem.DataStores.Projection.CoordinateTransformer.ToWgs84InPlace(geom, prjText);
            }

            var rec = new FeatureRecord
            {
                Geometry = geom,
                Id = (features.Count + 1).ToString(),
            };
            for (var f = 0; f < header.NumFields; f++)
            {
                var field = header.Fields[f];
                // Ordinal 0 of the reader is the geometry, so dBase field f sits at reader ordinal
                // f + 1.
                rec.Attributes[field.Name] = reader.GetValue(f + 1);
            }
            features.Add(rec);
            // Null and empty geometries are kept in the feature list but left out of the index, so
            // a bbox query never returns them.
            if (geom is not null && !geom.IsEmpty)
            {
                index.Insert(geom.EnvelopeInternal, rec);
            }
        }
        // Build freezes the tree, so no inserts can be made after this call.
        index.Build();
        return new LoadedShapefile(features, index);
    }

    /// <summary>Cached whole-file load: every feature in file order plus a bbox index.</summary>
    private sealed record LoadedShapefile(
        IReadOnlyList<FeatureRecord> Features,
        NetTopologySuite.Index.Strtree.STRtree<FeatureRecord> Index);
}
