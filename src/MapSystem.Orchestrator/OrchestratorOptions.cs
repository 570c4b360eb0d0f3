using System.Net;
using System.Net.Sockets;
using MapSystem.Orchestrator.Models;

namespace MapSystem.Orchestrator;

public sealed class OrchestratorOptions
{
    public const string SectionName = "MapSystem:Orchestrator";
    public int HeartbeatSeconds { get; set; } = 10;
    public int ReconcileSeconds { get; set; } = 15;
    public NodeRole Role { get; set; } = NodeRole.Serving;
    public bool IsControlPlane { get; set; } = false;
    public List<string> Labels { get; set; } = new();

    /// <summary>
    /// How this node is reached from its peers (scheme://host:port of the public API). Published in
    /// the heartbeat so /internal/routing can hand out real endpoints. Empty = auto-detect the
    /// outbound IP; a node without a reachable address is routed around (ShardGateway.Resolve).
    /// </summary>
    public string? NodeAddress { get; set; }

    /// <summary>Scheme assumed for the auto-detected address (the API listens on plain HTTP).</summary>
    public string AutoAddressScheme { get; set; } = "http";

    /// <summary>Port assumed for the auto-detected address — the bundled reverse proxy (nginx) serves on 80.</summary>
    public int AutoAddressPort { get; set; } = 80;

    /// <summary>
    /// Nodes each layer is sharded onto (default 1 = pure sharding). >1 replicates every layer onto
    /// that many nodes: the control plane writes N node ids per route and a router fails over between
    /// them, so any replica can serve. Clamped to the cluster size.
    /// </summary>
    public int ReplicationFactor { get; set; } = 1;

    /// <summary>
    /// Peer loss tolerance: how long a node must be silent (s) before it's treated as dead/unreachable and
    /// its layers re-placed onto the survivors. Tolerate a few missed heartbeats.
    /// </summary>
    public int LivenessSeconds { get; set; } = 45;

    public string? ResolveNodeAddress()
    {
        // An explicitly configured address is returned as given, without any check.
        if (!string.IsNullOrWhiteSpace(NodeAddress)) return NodeAddress;

        var ip = LocalAddress();
        if (ip is null) return null;
        // Fall back to 80 when the configured port is out of range.
        var port = AutoAddressPort is > 0 and < 65536 ? AutoAddressPort : 80;
        return $"{AutoAddressScheme}://{ip}:{port}";
    }

    private static string? LocalAddress()
    {
        try
        {
            // Connecting a UDP socket sends no packets. It only makes the OS pick the outbound
            // interface, whose address is then read from LocalEndPoint.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect("8.8.8.8", 65530);
            return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString();
        }
        catch
        {
            return null; // no network → no address → the node is routed around
        }
    }
}
