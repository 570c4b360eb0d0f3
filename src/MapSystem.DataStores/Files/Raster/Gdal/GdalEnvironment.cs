namespace MapSystem.DataStores.Files.Raster.Gdal;

using OSGeo.GDAL;

/// <summary>
/// GDAL native çalışma zamanının tek seferlik kurulumu. Kütüphane yüklenemezse
/// <see cref="Available"/> false olur ve yönetilen motor ile yerleşik CRS listesi devreye girer.
/// </summary>
public static class GdalEnvironment
{
    private static readonly object Gate = new();
    private static volatile bool _initialized;

    /// <summary>True once GDAL's drivers are registered.</summary>
    public static bool Available { get; private set; }

    /// <summary>Why the native runtime could not be loaded; null when it loaded.</summary>
    public static string? InitError { get; private set; }

    /// <summary>Folder whose GDAL driver plugins (e.g. licensed ECW/MrSID drivers) are loaded at start.</summary>
    public static string PluginDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "gdalplugins");

    /// <summary>Loads GDAL and registers its drivers on the first call; later calls do nothing.</summary>
    public static void EnsureInitialized()
    {
        if (_initialized)
            return;
        lock (Gate)
        {
            if (_initialized)
                return;
            try
            {
                // Set only when the folder exists, so GDAL's own plugin folder stays in use otherwise.
                if (Directory.Exists(PluginDirectory))
                    Gdal.SetConfigOption("GDAL_DRIVER_PATH", PluginDirectory);
                Gdal.AllRegister();
                Available = true;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                InitError = ex.Message;
            }
            _initialized = true;
        }
    }

    /// <summary>
    /// The path in GDAL's form: an http(s) URL becomes a /vsicurl/ path, anything else is kept.
    /// </summary>
    public static string ToGdalPath(string path) =>
        path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? "/vsicurl/" + path
            : path;
}
