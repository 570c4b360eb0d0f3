using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MapSystem.Core.Configuration;
using MapSystem.Core.Runtime;

namespace MapSystem.Core.Runtime;

/// <summary>
/// Server-wide operating parameters, edited from the admin UI. Consumers read
/// <see cref="Current"/> each time so a change takes effect immediately.
/// </summary>
public interface ISystemSettingsService
{
    /// <summary>The settings in force right now.</summary>
    SystemSettings Current { get; }

    /// <summary>Persists <paramref name="settings"/> and makes them the settings in force.</summary>
    Task UpdateAsync(SystemSettings settings, CancellationToken ct = default);
}

/// <summary>Server-wide resource limits, basemap and overview defaults.</summary>
public sealed class SystemSettings
{
    /// <summary>CPU ceiling in percent, 10–100.</summary>
    public int MaxCpuPercent { get; set; } = 80;

    /// <summary>Memory ceiling in percent, 10–100.</summary>
    public int MaxMemoryPercent { get; set; } = 80;

    /// <summary>GPU ceiling in percent, 10–100.</summary>
    public int MaxGpuPercent { get; set; } = 80;

    /// <summary>Basemap tile URL template.</summary>
    public string Basemap { get; set; } = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";

    /// <summary>Minimum feature count for automatic overviews; never negative.</summary>
    public int OverviewAutoMinFeatures { get; set; } = 50000;

    /// <summary>Default overview lifetime in seconds; never negative.</summary>
    public int OverviewDefaultTtlSeconds { get; set; } = 3600;

    /// <summary>Clamps every value into its valid range.</summary>
    public void Normalize()
    {
        // Floors at 10 so a ceiling can never be set to zero.
        MaxCpuPercent = Math.Clamp(MaxCpuPercent, 10, 100);
        MaxMemoryPercent = Math.Clamp(MaxMemoryPercent, 10, 100);
        MaxGpuPercent = Math.Clamp(MaxGpuPercent, 10, 100);
        // A null from JSON becomes an empty string.
        Basemap = (Basemap ?? "").Trim();
        OverviewAutoMinFeatures = Math.Max(0, OverviewAutoMinFeatures);
        OverviewDefaultTtlSeconds = Math.Max(0, OverviewDefaultTtlSeconds);
    }
}

/// <summary>
/// File-backed settings; a missing file yields conservative defaults. Updates replace the file
/// atomically, so a crash mid-write can never leave it truncated.
/// </summary>
public sealed class FileSystemSettingsService : ISystemSettingsService
{
    private readonly string _path;
    private readonly ILogger<FileSystemSettingsService> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Volatile so a value set by UpdateAsync is seen by readers that skip the lock.
    /// </summary>
    private volatile SystemSettings? _current;

    /// <summary>Creates the service rooted in the configured data directory.</summary>
    public FileSystemSettingsService(IOptions<MapSystemCoreOptions> options, ILogger<FileSystemSettingsService> logger)
    {
        _path = Path.Combine(options.Value.DataDirectory, "settings.json");
        _logger = logger;
    }

    /// <summary>The settings in force right now.</summary>
    public SystemSettings Current
    {
        get
        {
            // Fast path without the lock once settings are loaded.
            var hit = _current;
            if (hit is not null)
            {
                return hit;
            }

            lock (_gate)
            {
                // Checked again under the lock so concurrent first readers load the file only
                // once.
                _current ??= Load();
                return _current;
            }
        }
    }

    /// <summary>Persists <paramref name="settings"/> atomically and makes them current.</summary>
    public async Task UpdateAsync(SystemSettings settings, CancellationToken ct = default)
    {
        // Normalizes the caller's instance in place; the same object becomes Current.
        settings.Normalize();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        await File.WriteAllTextAsync(tmp, System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), ct);
        // The full file is written to ".tmp" first and then moved over the target, so readers see
        // the old or the new file.
        File.Move(tmp, _path, true);
        // Published only after the file is in place; if the write throws, Current keeps its old
        // value.
        _current = settings;
        _logger.LogInformation("System settings updated: CPU {Cpu}% / RAM {Mem}%.", settings.MaxCpuPercent, settings.MaxMemoryPercent);
    }

    private SystemSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A file holding JSON null gives null and falls through to the defaults.
                var loaded = System.Text.Json.JsonSerializer.Deserialize<SystemSettings>(File.ReadAllText(_path));
                if (loaded is not null)
                {
                    loaded.Normalize();
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            // Unreadable or invalid JSON yields defaults and is only logged, not rethrown.
            _logger.LogWarning(ex, "Could not read {Path}; using defaults.", _path);
        }

        return new SystemSettings();
    }
}
