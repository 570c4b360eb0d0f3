namespace MapSystem.Core.Configuration;

/// <summary>Core settings of a node, bound from the "MapSystem" configuration section.</summary>
public sealed class MapSystemCoreOptions
{
    /// <summary>Configuration section the options are bound from.</summary>
    public const string SectionName = "MapSystem";

    /// <summary>Folder of the catalog, settings, caches and keys.</summary>
    public string DataDirectory { get; set; } = "data";

    /// <summary>This node's identifier in the cluster.</summary>
    public string NodeId { get; set; } = Environment.MachineName;

    /// <summary>Redis connection string; empty runs the node without Redis.</summary>
    public string? Redis { get; set; }

    /// <summary>Prefix of every Redis key and channel, so several deployments can share one Redis.</summary>
    public string RedisKeyPrefix { get; set; } = "mapsystem";
}
