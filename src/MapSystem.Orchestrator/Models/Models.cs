namespace MapSystem.Orchestrator.Models;

/// <summary>
/// Explicit values matter because System.Text.Json writes enums as numbers by default. Renumbering
/// would change the meaning of stored heartbeats.
/// </summary>
public enum NodeRole { Core = 0, Shard = 1, Serving = 2, Worker = 3, ControlPlane = 4 }

/// <summary>
/// A layer is identified by the pair of workspace and layer ID; NodeIds lists every node assigned
/// to it.
/// </summary>
public sealed record LayerPlacement(string WorkspaceId, string LayerId, IReadOnlyList<string> NodeIds);

/// <summary>Self-reported hardware/resource class of a node.</summary>
public sealed record NodeCapabilities
{
    public int CpuCores { get; init; }
    public long TotalMemoryBytes { get; init; }
    /// <summary>
    /// Used when the serialized record omits the field.
    /// </summary>
    public string DiskClass { get; init; } = "ssd";
    public List<string> Labels { get; init; } = [];
}

/// <summary>Registry snapshot of a node; serialized into Redis as its heartbeat value.</summary>
public sealed record NodeInfo
{
    /// <summary>
    /// Required, so deserializing a heartbeat without a NodeId throws instead of yielding a null
    /// id.
    /// </summary>
    public required string NodeId { get; init; }
    public NodeRole Role { get; init; }
    public NodeCapabilities Capabilities { get; init; } = new();
    /// <summary>
    /// Readers compare this against their liveness window. The Redis registry stores it as sent,
    /// while the local registry restamps it.
    /// </summary>
    public DateTimeOffset LastHeartbeatUtc { get; init; }
    public string Version { get; init; } = "";
    /// <summary>Outward base URL peers and clients use to reach this node's API.</summary>
    public string BaseAddress { get; init; } = "";

    /// <summary>True while this node holds the orchestrator leader lease.</summary>
    public bool IsLeader { get; init; }

    /// <summary>True when the node is draining for graceful retirement.</summary>
    public bool IsRetiring { get; init; }

    /// <summary>UTC of process start.</summary>
    public DateTimeOffset StartedUtc { get; init; }

    /// <summary>Process CPU occupancy estimate, 0..100.</summary>
    public double CpuPercent { get; init; }

    /// <summary>Memory occupancy, 0..100.</summary>
    public double MemoryPercent { get; init; }

    /// <summary>Observed request rate.</summary>
    public double RequestsPerSecond { get; init; }

    /// <summary>Cache hit ratio, 0..1.</summary>
    public double CacheHitRatio { get; init; }
}
