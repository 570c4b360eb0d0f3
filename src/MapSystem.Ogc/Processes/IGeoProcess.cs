using System.Text.Json.Nodes;

namespace MapSystem.Ogc.Processes;

/// <summary>A geoprocess that the registry offers through OGC API – Processes and WPS.</summary>
public interface IGeoProcess
{
    /// <summary>The process id used in URLs, e.g. "buffer".</summary>
    string Id { get; }

    /// <summary>Short human-readable title.</summary>
    string Title { get; }

    /// <summary>What the process does.</summary>
    string Description { get; }

    /// <summary>The inputs the process reads.</summary>
    IReadOnlyList<ProcessInput> Inputs { get; }

    /// <summary>Runs the process on the given inputs; bad inputs throw <see cref="ArgumentException"/>.</summary>
    Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default);
}
