namespace MapSystem.Core.Security;

/// <summary>
/// The in-memory administrative audit ring: keeps the newest <see cref="Capacity"/> entries and
/// loses them on restart.
/// </summary>
public sealed class InMemoryAuditLog : IAuditLog
{
    /// <summary>How many entries the ring holds; the audit endpoint never asks for more.</summary>
    private const int Capacity = 5000;

    private readonly LinkedList<AuditEntry> _entries = new();

    /// <inheritdoc />
    public void Record(AuditEntry entry)
    {
        lock (_entries)
        {
            _entries.AddFirst(entry);
            if (_entries.Count > Capacity) _entries.RemoveLast();
        }
    }

    /// <summary>The newest entries first.</summary>
    public IReadOnlyList<AuditEntry> Recent(int take = 200)
    {
        lock (_entries) return _entries.Take(take).ToList();
    }
}
