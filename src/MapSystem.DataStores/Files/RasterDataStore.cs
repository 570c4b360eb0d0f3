/*
 * Exposes one raster file as a data store. The path is converted for GDAL once, and each operation
 * then picks a reading engine on demand: the shared GDAL engine first, then the managed reader.
 * Connection tests, layer discovery, warm-up, window reads and WGS84 extents all go through that
 * choice, while coverage description and extraction use GDAL only. Feature queries and MVT
 * requests return nothing, since a raster has no features. Both engines are static, so every
 * instance shares them, and a store holds no state beyond its path and capabilities.
 */
using MapSystem.Core.Domain;
using MapSystem.Core.Text;
using System.Runtime.CompilerServices;
using MapSystem.DataStores.Abstractions;
using MapSystem.DataStores.Files.Raster;
using MapSystem.DataStores.Files.Raster.Gdal;

namespace MapSystem.DataStores.Files;

/// <summary>
/// Raster dosya kaynağı. Raster bir vektör kaynağı DEĞİLDİR —
/// <see cref="QueryAsync"/> boş döner; okuma görünüm penceresi kadar
/// (<see cref="ReadWindow"/>).
/// </summary>
public sealed class RasterDataStore : IDataStore, IRasterDataStore
{
    /// <summary>
    /// Holds the path already converted by GdalEnvironment.ToGdalPath, so every engine call and the
    /// "/vsi" check see the converted form.
    /// </summary>
    private readonly string _path;

    /// <summary>
    /// Raster okuma ve yeniden projeksiyon desteklenir.
    /// </summary>
    public DataStoreCapabilities Capabilities { get; } = new()
    {
        Raster = true,
        Reprojection = true
    };

    public RasterDataStore(string path)
    {
        _path = GdalEnvironment.ToGdalPath(path);
    }

    private static readonly GdalRasterEngine GdalEngine = new();
    private static readonly ManagedRasterEngine ManagedEngine = new();

    /// <summary>
    /// For paths starting with "/vsi", the local file existence check and the warm-up step are
    /// skipped.
    /// </summary>
    private bool IsRemote => _path.StartsWith("/vsi", StringComparison.Ordinal);

    /// <summary>Bu dosyayı okuyacak altyapı: önce GDAL, yoksa yönetilen
    /// okuyucu; ikisi de açamıyorsa null.</summary>
    private IRasterEngine? Engine()
        => GdalEngine.CanOpen(_path) ? GdalEngine
         : ManagedEngine.CanOpen(_path) ? ManagedEngine : null;

    public Task<bool> TestConnectionAsync(CancellationToken ct = default)
    {
        // A missing local file gives a quiet false; remote paths go straight to engine probing.
        if (!IsRemote && !File.Exists(_path))
            return Task.FromResult(false);
        if (Engine() is not null)
            return Task.FromResult(true);

        // Hiçbir altyapı açamıyor — uzantıya göre ayırt et. ECW/MrSID lisanslı
        // eklenti ister; GDAL gerektiren biçimde GDAL yüklenemediyse nedeni bildir.
        var ext = Path.GetExtension(_path).ToLowerInvariant();
        // The extension is lower-cased first, so ".ECW" also matches. These formats throw instead
        // of returning false, so the caller can tell the user where to put the licensed driver.
        if (ext is ".ecw" or ".sid")
            throw new NotSupportedException(UiText.T(
                $"'{ext}' formatı lisanslı bir GDAL eklentisi gerektirir (yeniden dağıtılamaz). " +
                $"Lisanslı sürücüyü '{GdalEnvironment.PluginDirectory}' klasörüne bırakın; otomatik yüklenir.",
                $"The '{ext}' format needs a licensed GDAL plugin (not redistributable). " +
                $"Drop the licensed driver into '{GdalEnvironment.PluginDirectory}'; it is loaded automatically."));
        // This throws only when the registry says the format needs GDAL and GDAL is unavailable.
        // Any init error is appended in parentheses; without one, the message ends with a period.
        if (RasterReaderRegistry.NeedsGdal(_path) && !GdalEnvironment.Available)
        {
            var reason = UiText.T(
                $"'{ext}' için GDAL gerekli ama native çalışma zamanı bu platformda yüklenemedi",
                $"'{ext}' needs GDAL but the native runtime could not be loaded on this platform");
            var initError = GdalEnvironment.InitError;
            throw new NotSupportedException(reason + (initError is not null ? $" ({initError})." : "."));
        }
        // No engine opens the file and no specific reason is known.
        return Task.FromResult(false);
    }

    public Task<IReadOnlyList<DiscoveredLayer>> DiscoverLayersAsync(CancellationToken ct = default)
    {
        IReadOnlyList<DiscoveredLayer> layers = Array.Empty<DiscoveredLayer>();
        // The engine is chosen afresh on each call through CanOpen, not cached per instance.
        var engine = Engine();
        if (engine is null)
            return Task.FromResult(layers);

        var info = engine.Inspect(_path);
        var name = Path.GetFileNameWithoutExtension(_path);
        // For example, a 4000×3000 file with 3 bands, EPSG 4326, no overviews and none recommended
        // gives "name · 4000×3000 · 3 bands · EPSG:4326", where name is the engine's Name.
        var desc = $"{engine.Name} · {info.Width}×{info.Height} · {info.Bands} " +
                   $"{UiText.T("bant", "bands")}" +
                   (info.Epsg is not null ? $" · EPSG:{info.Epsg}" : UiText.T(" · CRS yok", " · no CRS")) +
                   (info.OverviewLevels > 0 ? $" · {info.OverviewLevels} overview" :
                    info.OverviewsRecommended ? UiText.T(" · overview kurulacak", " · overviews will be built") : "") +
                   (info.Message is not null ? " — " + info.Message : "");
        // The file always maps to exactly one layer, named after the file without its extension
        // and typed "raster".
        var discovered = new DiscoveredLayer(name, string.Empty, "raster", info.Epsg, desc);
        return Task.FromResult((IReadOnlyList<DiscoveredLayer>)new[] { discovered });
    }

    /// <summary>Raster bir vektör kaynağı değildir; boş akış döner.</summary>
    public async IAsyncEnumerable<FeatureRecord> QueryAsync(
        LayerConfig layer,
        FeatureQuery query,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Awaiting a completed task lets this method be an async iterator that ends without
        // yielding.
        await Task.CompletedTask;
        yield break;
    }

    /// <summary>Raster kaynağında yerel MVT yok — hep null döner.</summary>
    public Task<byte[]?> TryGetNativeMvtAsync(LayerConfig layer, int z, int x, int y,
        IReadOnlyList<string>? styleFields = null, CancellationToken ct = default)
        => Task.FromResult<byte[]?>(null);

    /// <summary>Yerel dosyada altyapıya hazırlık yaptırır; uzak kaynakta bir şey yapmaz.</summary>
    public Task WarmAsync(LayerConfig layer, CancellationToken ct = default)
    {
        if (IsRemote) return Task.CompletedTask;
        Engine()?.Prepare(_path);
        return Task.CompletedTask;
    }

    /// <summary>Verilen pencere için okunan raster; açılamazsa null.</summary>
    public RasterTile? ReadWindow(LayerConfig layer, BoundingBox bbox, int width, int height)
    {
        // Passes the layer's Raster settings to the engine, and returns null when neither engine
        // can open the file.
        return Engine()?.ReadWindow(_path, bbox, width, height, layer.Raster);
    }

    /// <summary>Raster'ın WGS84 kapsamı. Bulunamazsa null.</summary>
    public BoundingBox? GetWgs84Extent(LayerConfig layer)
        => Engine()?.Wgs84Extent(_path, layer.Raster);

    /// <summary>
    /// This uses GDAL only, so a file that only the managed reader opens gets null here even though
    /// ReadWindow works on it.
    /// </summary>
    public CoverageInfo? DescribeCoverage(LayerConfig layer)
        => GdalEngine.CanOpen(_path) ? GdalCoverage.Describe(_path, layer.Raster) : null;

    public byte[]? ReadCoverage(LayerConfig layer, CoverageRequest request)
        => GdalEngine.CanOpen(_path) ? GdalCoverage.Extract(_path, request, layer.Raster) : null;

    /// <summary>
    /// Nothing to release, because the engines are static and shared across instances.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
