using System.Text.Json;
using MapSystem.Core.Domain;

namespace MapSystem.Core.Runtime;

/// <summary>
/// Live-editable process-wide settings (hot path). Edited from the admin UI and
/// persisted to <c>data/system/settings.json</c>; the services read the current
/// snapshot without restart.
/// </summary>
public interface ISystemSettingsService
{
    /// <summary>
    /// Returns a snapshot that is swapped, not edited, when an update arrives.
    /// </summary>
    SystemSettings Current { get; }
    Task UpdateAsync(SystemSettings settings, CancellationToken ct = default);
}
