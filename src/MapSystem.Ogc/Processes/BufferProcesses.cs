/*
 * Three geometry processes read a GeoJSON geometry (and, for the buffers, a distance) through
 * GeoJsonProcessSupport. Each runs one NetTopologySuite operation and returns the result as a
 * GeoJSON node in a completed task. The metric buffer projects the geometry into UTM so the metre
 * distance is applied in a planar CRS, then converts the result back to lon/lat.
 */
using System.Text.Json.Nodes;
using MapSystem.DataStores.Projection;
using NetTopologySuite.Geometries;

namespace MapSystem.Ogc.Processes;

/// <summary>Buffers a geometry by a distance.</summary>
public sealed class BufferProcess : IGeoProcess
{
    public string Id => "buffer";
    public string Title => "Buffer";
    public string Description => "Returns the input geometry expanded (or shrunk, with a negative distance) by the given distance.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[]
    {
        new ProcessInput("geometry", "geometry (GeoJSON)", true),
        new ProcessInput("distance", "number (in geometry units)", true)
    };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var geometry = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        var distance = GeoJsonProcessSupport.ReadNumber(inputs, "distance");
        // The distance is in the input's own coordinate units, so for lon/lat input it is in
        // degrees; a negative value shrinks polygons.
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(geometry.Buffer(distance)));
    }
}

/// <summary>Buffers a WGS 84 (lon/lat) geometry by a distance in metres, worked out in the UTM zone of its centre.</summary>
public sealed class MetricBufferProcess : IGeoProcess
{
    public string Id => "metricBuffer";
    public string Title => "Metric buffer";
    public string Description => "Returns the input WGS 84 (lon/lat) geometry expanded by the given distance in metres.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[]
    {
        new ProcessInput("geometry", "geometry (GeoJSON, EPSG:4326)", true),
        new ProcessInput("distance", "number (metres)", true)
    };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var geometry = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        var distance = GeoJsonProcessSupport.ReadNumber(inputs, "distance");
        // The UTM zone of the centroid keeps the metre distance true near the geometry.
        var c = geometry.Centroid;
        // Six-degree zones are numbered from 180°W. A centroid at longitude 13.4 gives floor(193.4
        // / 6) + 1 = 33, and the clamp keeps longitude 180 from yielding zone 61.
        var zone = Math.Clamp((int)Math.Floor((c.X + 180) / 6) + 1, 1, 60);
        // Northern-hemisphere zones are looked up as 32600 + zone and southern ones as 32700 +
        // zone, so zone 33 at latitude 52 becomes 32633.
        var utm = CrsRegistry.WktForEpsg((c.Y >= 0 ? 32600 : 32700) + zone);
        // Projecting a copy leaves the parsed input geometry in lon/lat.
        var projected = geometry.Copy();
        CoordinateTransformer.TransformInPlace(projected, CoordinateTransformer.Wgs84Wkt, utm);
        var buffered = projected.Buffer(distance);
        // The buffer is built in UTM metres and converted back in place, so the output is in the
        // same lon/lat coordinates as the input.
        CoordinateTransformer.TransformInPlace(buffered, utm, CoordinateTransformer.Wgs84Wkt);
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(buffered));
    }
}

/// <summary>Returns the geometric centre (centroid) of a geometry.</summary>
public sealed class CentroidProcess : IGeoProcess
{
    public string Id => "centroid";
    public string Title => "Centroid";
    public string Description => "Returns the geometric centre (centroid) of the input geometry.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometry", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var geometry = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(geometry.Centroid));
    }
}
