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
