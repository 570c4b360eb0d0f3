using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using MapSystem.Core.Configuration;
using Microsoft.Extensions.Options;

namespace MapSystem.Orchestrator;

/// <summary>
/// Messages nodes exchange. Most carry an already-serialised JSON string rather than a typed
/// object, so the sender's shape passes through untouched.
/// </summary>
public sealed record WorkspaceGossip(string Json, string OriginNodeId);
public sealed record ChangeGossip(string Json);
public sealed record HeartbeatGossip(string Json, double TtlSeconds);
public sealed record MapGossip(string Kind, Dictionary<string, string[]> Map);
public sealed record RoutingGossip(string Json);
public sealed record CredentialGossip(string Json);
public sealed record JoinTokenGossip(string Hash);
/// <summary>
/// A single workspace id sent to a peer; serialises as the { workspaceId } body the
/// workspace-removed gossip route reads.
/// </summary>
public sealed record TextGossip<T>(T WorkspaceId);
/// <summary>
/// A single node id sent to a peer; serialises as the { nodeId } body the credential-forgotten
/// gossip route reads.
/// </summary>
public sealed record NodeIdGossip<T>(T NodeId);
