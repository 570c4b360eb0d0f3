using System.Collections.Generic;
using MapSystem.Core.Domain;
namespace MapSystem.Orchestrator.Models;
/// <summary>
/// A layer is identified by the pair of workspace and layer ID; NodeIds lists every node assigned
/// to it.
/// </summary>
public sealed record LayerPlacement(string WorkspaceId, string LayerId, IReadOnlyList<string> NodeIds);
public enum NodeRole { Serving, Worker, ControlPlane }
