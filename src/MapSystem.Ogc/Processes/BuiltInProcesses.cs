/*
 * Shared input parsing and output shaping for the OGC geometry processes, plus the processes that
 * use it. Each process reads its named inputs from a JSON object through GeoJsonProcessSupport,
 * which turns missing or malformed values into ArgumentException. It then applies one
 * NetTopologySuite operation or CRS transform and wraps the result in a completed task. Geometry
 * results go back as GeoJSON nodes, and measurements go back as a scalar object with a value and a
 * units label. No process awaits anything, so the cancellation tokens are accepted but not
 * consulted.
 */
using System.Text.Json.Nodes;
using MapSystem.DataStores.Projection;
using NetTopologySuite.Simplify;

namespace MapSystem.Ogc.Processes;

/// <summary>
/// Parse failures here are reported as ArgumentException with the input name in the message.
/// </summary>
internal static class GeoJsonProcessSupport
{
    public static NetTopologySuite.Geometries.Geometry ReadGeometry(JsonObject inputs, string name)
    {
        // A missing key and an explicit JSON null both index to null, and both are rejected as
        // absent.
        var node = inputs[name] ?? throw new ArgumentException($"Input '{name}' (GeoJSON geometry) is required.");
        try
        {
            // The node is written back to text and deserialized with the shared GeoJSON options. A
            // null result from the deserializer is treated as invalid rather than returned.
            return System.Text.Json.JsonSerializer.Deserialize<NetTopologySuite.Geometries.Geometry>(node.ToJsonString(), OgcShared.GeoJson)
                   ?? throw new ArgumentException($"Input '{name}' is not a valid GeoJSON geometry.");
        }
        catch (System.Text.Json.JsonException ex) { throw new ArgumentException($"Input '{name}' is not a valid GeoJSON geometry: {ex.Message}"); }
    }

    public static double ReadNumber(JsonObject inputs, string name)
    {
        var node = inputs[name] ?? throw new ArgumentException($"Input '{name}' (number) is required.");
        // Only a JSON value node can yield a number; objects and arrays fail the pattern test and
        // fall through to the error.
        if (node is JsonValue v && v.TryGetValue<double>(out var d)) { return d; }
        throw new ArgumentException($"Input '{name}' must be a number.");
    }

    /// <summary>Like <see cref="ReadNumber(JsonObject,string)"/> but returns <paramref name="fallback"/> when absent.</summary>
    public static double ReadNumber(JsonObject inputs, string name, double fallback)
    {
        // Absent or null inputs take the fallback. A value that is present but not numeric still
        // throws, so a bad value is never silently replaced by the default.
        if (inputs[name] is null) { return fallback; }
        if (inputs[name] is JsonValue v && v.TryGetValue<double>(out var d)) { return d; }
        throw new ArgumentException($"Input '{name}' must be a number.");
    }

    /// <summary>OGC API - Processes "scalar" output: <c>{ value, units }</c>.</summary>
    public static JsonNode ToScalar(double value, string? units = null)
    {
        // For example, ToScalar(12.5) yields {"value":12.5}; passing units "geometry units" adds a
        // "units" member to the same object.
        var o = new JsonObject { ["value"] = value };
        if (units is not null) { o["units"] = units; }
        return o;
    }

    /// <summary>Reads an EPSG code from a process input that may be a bare number (3857) or a string ("EPSG:3857").</summary>
    public static int ReadEpsg(JsonObject inputs, string name)
    {
        var node = inputs[name] ?? throw new ArgumentException($"Input '{name}' (EPSG code) is required.");
        if (node is JsonValue v)
        {
            // Integers are tried first. A fractional number such as 3857.9 falls to the double
            // branch and is truncated to 3857.
            if (v.TryGetValue<int>(out var i)) { return i; }
            if (v.TryGetValue<double>(out var d)) { return (int)d; }
            if (v.TryGetValue<string>(out var s))
            {
                // Every non-digit character is dropped, so "EPSG:3857" and "epsg 3857" both reduce
                // to "3857".
                var digits = new string(s.Where(char.IsDigit).ToArray());
                // A string with no digits, digits that overflow int, or a code of 0 fails this
                // check and reaches the exception below.
                if (int.TryParse(digits, out var code) && code > 0) { return code; }
            }
        }
        throw new ArgumentException($"Input '{name}' must be an EPSG code (e.g. 3857 or \"EPSG:3857\").");
    }

    /// <summary>
    /// Serializing to text and parsing it back turns the geometry into a JsonNode tree. It uses the
    /// same GeoJSON options as ReadGeometry, so results come back in the representation that
    /// ReadGeometry accepts.
    /// </summary>
    public static JsonNode ToGeoJson(NetTopologySuite.Geometries.Geometry geometry)
        => JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(geometry, OgcShared.GeoJson))!;
}

/// <summary>Returns the shared area of two geometries.</summary>
public sealed class IntersectionProcess : IGeoProcess
{
    public string Id => "intersection";
    public string Title => "Intersection";
    public string Description => "Returns the geometry shared by both inputs (their overlap).";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometryA", "geometry (GeoJSON)", true), new ProcessInput("geometryB", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var a = GeoJsonProcessSupport.ReadGeometry(inputs, "geometryA");
        var b = GeoJsonProcessSupport.ReadGeometry(inputs, "geometryB");
        // Inputs that do not overlap produce an empty geometry rather than an error.
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(a.Intersection(b)));
    }
}

/// <summary>Returns the union of two geometries.</summary>
public sealed class UnionProcess : IGeoProcess
{
    public string Id => "union";
    public string Title => "Union";
    public string Description => "Returns the combined geometry covering both inputs.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometryA", "geometry (GeoJSON)", true), new ProcessInput("geometryB", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var a = GeoJsonProcessSupport.ReadGeometry(inputs, "geometryA");
        var b = GeoJsonProcessSupport.ReadGeometry(inputs, "geometryB");
        // The result covers both inputs, and areas where they overlap are merged rather than
        // duplicated.
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(a.Union(b)));
    }
}

/// <summary>Returns the parts of geometryA that do not overlap geometryB.</summary>
public sealed class DifferenceProcess : IGeoProcess
{
    public string Id => "difference";
    public string Title => "Difference";
    public string Description => "Returns the part of geometryA that does not intersect geometryB.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometryA", "geometry (GeoJSON)", true), new ProcessInput("geometryB", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var a = GeoJsonProcessSupport.ReadGeometry(inputs, "geometryA");
        var b = GeoJsonProcessSupport.ReadGeometry(inputs, "geometryB");
        // Order matters here: the result is A minus B, so swapping geometryA and geometryB gives a
        // different result.
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(a.Difference(b)));
    }
}

/// <summary>Returns the parts of each geometry that do not overlap the other.</summary>
public sealed class SymDifferenceProcess : IGeoProcess
{
    public string Id => "symmetricDifference";
    public string Title => "Symmetric difference";
    public string Description => "Returns the parts of both inputs that do not overlap each other.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometryA", "geometry (GeoJSON)", true), new ProcessInput("geometryB", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var a = GeoJsonProcessSupport.ReadGeometry(inputs, "geometryA");
        var b = GeoJsonProcessSupport.ReadGeometry(inputs, "geometryB");
        // Unlike difference, argument order does not change the covered area, which is the union
        // of A minus B and B minus A.
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(a.SymmetricDifference(b)));
    }
}

/// <summary>Returns the convex hull of an input geometry.</summary>
public sealed class ConvexHullProcess : IGeoProcess
{
    public string Id => "convexHull";
    public string Title => "Convex hull";
    public string Description => "Returns the smallest convex polygon that contains the input geometry.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometry", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var g = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        // For a single point or for collinear points, the hull degenerates to a point or a line
        // rather than a polygon.
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(g.ConvexHull()));
    }
}

/// <summary>Returns the bounding box (envelope) of an input geometry.</summary>
public sealed class EnvelopeProcess : IGeoProcess
{
    public string Id => "envelope";
    public string Title => "Envelope";
    public string Description => "Returns the bounding box of the input geometry as a polygon.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometry", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var g = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        // A zero-width or zero-height extent comes back as a point or a line, not a polygon.
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(g.Envelope));
    }
}

/// <summary>Returns the topological boundary of an input geometry.</summary>
public sealed class BoundaryProcess : IGeoProcess
{
    public string Id => "boundary";
    public string Title => "Boundary";
    public string Description => "Returns the topological boundary of the input geometry.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometry", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var g = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        // A polygon's boundary is its rings as lines, and a point's boundary is empty.
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(g.Boundary));
    }
}

/// <summary>Returns a point guaranteed to lie on the input geometry (cheaper/safer than the centroid).</summary>
public sealed class PointOnSurfaceProcess : IGeoProcess
{
    public string Id => "pointOnSurface";
    public string Title => "Point on surface";
    public string Description => "Returns a point guaranteed to lie on the input geometry (unlike the centroid).";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometry", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var g = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        // For a concave shape such as an L-shaped polygon the centroid can fall outside, whereas
        // the interior point stays within it.
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(g.InteriorPoint));
    }
}

/// <summary>Simplifies a geometry using the Douglas–Peucker algorithm.</summary>
public sealed class SimplifyProcess : IGeoProcess
{
    public string Id => "simplify";
    public string Title => "Simplify";
    public string Description => "Generalises the geometry using Douglas–Peucker with the given distance tolerance.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometry", "geometry (GeoJSON)", true), new ProcessInput("distanceTolerance", "number (in geometry units)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var g = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        var tol = GeoJsonProcessSupport.ReadNumber(inputs, "distanceTolerance");
        // Negative tolerances are rejected before simplifying. The tolerance is in the geometry's
        // own units.
        if (tol < 0) { throw new ArgumentException("distanceTolerance must be >= 0."); }
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(DouglasPeuckerSimplifier.Simplify(g, tol)));
    }
}

/// <summary>Reprojects a geometry from one EPSG code to another. Output coordinates are in the target CRS.</summary>
public sealed class ReprojectProcess : IGeoProcess
{
    public string Id => "reproject";
    public string Title => "Reproject";
    public string Description => "Transforms the input geometry from sourceCRS to targetCRS (EPSG codes). Output coordinates are in the target CRS.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometry", "geometry (GeoJSON)", true), new ProcessInput("sourceCRS", "EPSG code", true), new ProcessInput("targetCRS", "EPSG code", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var g = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        var sourceEpsg = GeoJsonProcessSupport.ReadEpsg(inputs, "sourceCRS");
        // Source and target are parsed independently, so each one accepts either a bare number or
        // an "EPSG:" string.
        var targetEpsg = GeoJsonProcessSupport.ReadEpsg(inputs, "targetCRS");
        // Each code must resolve to a WKT definition in the registry; an unknown code is reported
        // with its EPSG number.
        var sourceWkt = CrsRegistry.WktForEpsg(sourceEpsg) ?? throw new ArgumentException($"Unknown/unsupported sourceCRS EPSG:{sourceEpsg}.");
        var targetWkt = CrsRegistry.WktForEpsg(targetEpsg) ?? throw new ArgumentException($"Unknown/unsupported targetCRS EPSG:{targetEpsg}.");

        var copy = g.Copy(); // transform a copy so the parsed input stays untouched.
        CoordinateTransformer.TransformInPlace(copy, sourceWkt, targetWkt);
        return Task.FromResult(GeoJsonProcessSupport.ToGeoJson(copy));
    }
}

/// <summary>Returns the planar area of a polygonal geometry (in squared geometry units).</summary>
public sealed class AreaProcess : IGeoProcess
{
    public string Id => "area";
    public string Title => "Area";
    public string Description => "Returns the area of the input geometry (in squared geometry units).";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometry", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var g = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        // Area is planar in the input's units, so lon/lat input yields square degrees, and points
        // or lines give 0.
        return Task.FromResult(GeoJsonProcessSupport.ToScalar(g.Area, units: "square geometry units"));
    }
}

/// <summary>Returns the length (lines) or perimeter (polygons) of a geometry.</summary>
public sealed class LengthProcess : IGeoProcess
{
    public string Id => "length";
    public string Title => "Length";
    public string Description => "Returns the length (lines) or perimeter (polygons) of the input geometry.";
    public IReadOnlyList<ProcessInput> Inputs { get; } = new[] { new ProcessInput("geometry", "geometry (GeoJSON)", true) };

    public Task<JsonNode> ExecuteAsync(JsonObject inputs, CancellationToken ct = default)
    {
        var g = GeoJsonProcessSupport.ReadGeometry(inputs, "geometry");
        // Polygon perimeters include interior rings. For lon/lat input the length is in degrees,
        // and points give 0.
        return Task.FromResult(GeoJsonProcessSupport.ToScalar(g.Length, units: "geometry units"));
    }
}
