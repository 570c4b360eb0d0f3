/*
 * Indexes the injected geoprocesses by Id, ignoring case, so Find("Buffer") and Find("buffer")
 * return the same process; two ids differing only by case make construction throw.
 */
namespace MapSystem.Ogc.Processes;

/// <summary>Registry of available geoprocesses.</summary>
public sealed class ProcessRegistry
{
    private readonly Dictionary<string, IGeoProcess> _processes;

    public ProcessRegistry(IEnumerable<IGeoProcess> processes)
    {
        _processes = processes.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyCollection<IGeoProcess> All => _processes.Values;

    public IGeoProcess? Find(string id) => _processes.GetValueOrDefault(id);
}
