/*
 * Describes one spatial layer found on a source during discovery; Srid and Note may be null.
 */
using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Abstractions;

public sealed record DiscoveredLayer(string Name, string GeometryColumn, string GeometryType, int? Srid, string? Note = null);
