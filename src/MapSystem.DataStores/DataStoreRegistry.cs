/*
 * Returns one data store per configuration and keeps it in a process-wide cache, so repeated Open
 * calls with the same key share one instance. Open builds the key and lets GetOrAdd call Build on
 * a miss. Build tries the injected SQL dialects by kind first, then file, raster and cascading
 * HTTP stores, and throws for unsupported kinds.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using MapSystem.Core.Domain;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Cascade;
using MapSystem.DataStores.Files;
using MapSystem.DataStores.Sql;
using Microsoft.Extensions.Logging;

namespace MapSystem.DataStores;

/// <summary>
/// Creates and caches <see cref="IDataStore"/> instances per <see cref="DataStoreConfig"/>, routing each
/// <see cref="DataStoreKind"/> to its backend.
/// </summary>
public sealed class DataStoreRegistry : IDataStoreFactory
{
    private readonly ConcurrentDictionary<string, IDataStore> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyDictionary<DataStoreKind, ISqlSpatialDialect> _dialects;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IHttpClientFactory _httpFactory;

    public DataStoreRegistry(IEnumerable<ISqlSpatialDialect> dialects, ILoggerFactory loggerFactory,
        IHttpClientFactory httpFactory)
    {
        // Dialects are keyed by the kind they report, so two dialects with the same kind make
        // ToDictionary throw here.
        _dialects = dialects.ToDictionary(d => d.Kind);
        _loggerFactory = loggerFactory;
        _httpFactory = httpFactory;
    }

    public IDataStore Open(DataStoreConfig config)
    {
        // The key combines id, kind and the connection string's hash, e.g. id "roads" with kind
        // PostGis gives "roads|PostGis|<hash>"; ids that differ only in case share an entry
        // because of the comparer.
        var key = $"{config.Id}|{config.Kind}|{config.ConnectionString.GetHashCode()}";
        // Under contention GetOrAdd may run the factory more than once, but it keeps only one
        // result.
        return _cache.GetOrAdd(key, _ => Build(config));
    }

    private IDataStore Build(DataStoreConfig config)
    {
        if (_dialects.TryGetValue(config.Kind, out var dialect))
        {
            var logger = _loggerFactory.CreateLogger($"DataStore.{config.Kind}.{config.Id}");
            var schema = config.Options.TryGetValue("schema", out var s) ? s : null;
            // A missing or non-integer "timeout" option falls back to 30, so "abc" gives 30 and
            // "45" gives 45.
            var timeout = config.Options.TryGetValue("timeout", out var t) && int.TryParse(t, out var sec) ? sec : 30;
            return new SqlSpatialDataStore(dialect, config.ConnectionString, logger, schema, timeout);
        }

        switch (config.Kind)
        {
            case DataStoreKind.GeoPackage:
                return new GeoPackageDataStore(config.ConnectionString);
            case DataStoreKind.Shapefile:
                return new ShapefileDataStore(config.ConnectionString);
            case DataStoreKind.Cog:
                return new RasterDataStore(config.ConnectionString);
            case DataStoreKind.FlatGeobuf:
                // FlatGeobuf always fails here, and the message lists the kinds that can be
                // opened.
                throw new NotSupportedException(Core.Text.UiText.T(
                    "FlatGeobuf henüz desteklenmiyor.", "FlatGeobuf is not supported yet.") +
                    " PostGIS, SQL Server, Oracle, GeoPackage, Shapefile, raster (GeoTIFF/COG), cascading WFS/WMS.");
            case DataStoreKind.WfsProxy:
                // Absent "authHeader" or "version" options are passed on as null.
                return new WfsCascadeDataStore(config.ConnectionString, _httpFactory,
                    config.Options.TryGetValue("authHeader", out var wfsAuthHeader) ? wfsAuthHeader : null,
                    config.Options.TryGetValue("version", out var wfsVersion) ? wfsVersion : null);
            case DataStoreKind.WmsProxy:
                return new WmsCascadeDataStore(config.ConnectionString, _httpFactory,
                    config.Options.TryGetValue("authHeader", out var wmsAuthHeader) ? wmsAuthHeader : null,
                    config.Options.TryGetValue("version", out var wmsVersion) ? wmsVersion : null);
            default:
                throw new NotSupportedException($"Unknown data store kind '{config.Kind}'.");
        }
    }
}
