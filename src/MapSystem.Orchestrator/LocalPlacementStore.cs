/*
 * Keeps placement maps per kind in process memory, case-insensitively, and hands out and stores
 * copies.
 */
namespace MapSystem.Orchestrator;

/// <summary>Process-memory pin store — single-node / test only (no shared state across control planes).</summary>
public sealed class LocalPlacementStore : IPlacementStore
{
    private readonly Dictionary<string, Dictionary<string, string[]>> _byKind = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each call returns a new dictionary, or an empty one for a kind never saved, so callers can
    /// edit it without touching the stored map.
    /// </summary>
    public Task<Dictionary<string, string[]>> LoadAsync(string kind, CancellationToken ct = default) =>
        Task.FromResult(_byKind.TryGetValue(kind, out var map)
            ? new Dictionary<string, string[]>(map, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase));

    public Task SaveAsync(string kind, IReadOnlyDictionary<string, string[]> map, CancellationToken ct = default)
    {
        // Replaces the whole map for this kind; only the dictionary is copied, and the string
        // arrays stay shared.
        _byKind[kind] = new Dictionary<string, string[]>(map, StringComparer.OrdinalIgnoreCase);
        return Task.CompletedTask;
    }
}
