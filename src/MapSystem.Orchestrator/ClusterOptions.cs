using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using MapSystem.Core.Catalog;

namespace MapSystem.Orchestrator;

/// <summary>
/// Bound from the SectionName section; the defaults below apply when a key is absent.
/// </summary>
public sealed class ClusterOptions
{
    /// <summary>
    /// In environment variables ':' becomes '__', as in MapSystem__Cluster__Peers__0.
    /// </summary>
    public const string SectionName = "MapSystem:Cluster";

    public string? JoinToken { get; set; }

    /// <summary>Orchestrator address a fresh cache node joins.</summary>
    public string? JoinAddress { get; set; }

    /// <summary>Local node bearer token persisted on enrolled cache nodes.</summary>
    public string? NodeToken { get; set; }

    /// <summary>Cluster role of this node.</summary>
    public ClusterMode Mode { get; set; }

    /// <summary>Full-mesh peer URLs.</summary>
    public List<string> Peers { get; set; } = new();

    public List<string> RemovedNodes { get; set; } = new();

    /// <summary>Seconds to wait for an empty cluster to fill before electing a leader (startup ordering).</summary>
    public int JoinTimeoutSeconds { get; set; } = 60;

    /// <summary>Marks this node as leaving the cluster.</summary>
    public bool Retiring { get; set; }

    public bool RequireNodeToken { get; set; } = true;
    /// <summary>Gossip fan-out HTTP timeout; kept short so a down peer never stalls a publish.</summary>
    public int GossipTimeoutSeconds { get; set; } = 5;
    /// <summary>
    /// Timeout for orchestrator → cache calls that do real work (geo seed, import preflight/load,
    /// publish/rollback). Distinct from the gossip fan-out so long loads are not cut off.
    /// </summary>
    public int WorkTimeoutSeconds { get; set; } = 60;
    public int LeaseSeconds { get; set; } = 15;
    public bool AllowSoloLeader { get; set; } = true;

    /// <summary>Resync interval between full-mesh peers.</summary>
    public int SyncSeconds { get; set; } = 120;

    /// <summary>Distribute bulk rendering across healthy cache nodes.</summary>
    public bool DistributeRendering { get; set; } = true;

    /// <summary>Cap on row-bands a distributed render is cut into.</summary>
    public int MaxRenderBands { get; set; } = 4;

    public bool AutoTransferCache { get; set; } = true;
}
