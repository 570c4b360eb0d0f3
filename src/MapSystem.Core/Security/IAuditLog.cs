using MapSystem.Core.Runtime;

namespace MapSystem.Core.Security;

/// <summary>In-memory administrative audit ring (no disk).</summary>
public interface IAuditLog
{
    void Record(AuditEntry entry);
    /// <summary>
    /// Holds only recent entries; everything is lost when the process restarts.
    /// </summary>
    IReadOnlyList<AuditEntry> Recent(int take = 200);
}
