/*
 * Keeps this process's render, tile, cluster and backup figures in memory and writes them as
 * Prometheus text on demand. Render totals and failures live in dictionaries guarded by _gate. The
 * tile counters bypass the lock and are changed with Interlocked. The cluster, backup and retiring
 * gauges are plain fields that the Report methods set under the same lock. Dictionary entries are
 * added for each new key and never removed here, so every workspace, layer and reason seen since
 * start stays in the output.
 */
using System.Globalization;
using System.Text;

namespace MapSystem.Core.Runtime;

/// <summary>The process's counters and gauges, written out in Prometheus text format at /metrics.</summary>
public sealed class MapSystemMetrics
{
    private readonly object _gate = new();
    private readonly Dictionary<(string Workspace, string Layer), (long Count, double Seconds)> _renders = new();
    private readonly Dictionary<(string Layer, string Reason), long> _renderFailures = new();
    private long _tileHits;
    private long _tileMisses;
    private int _clusterNodes;
    private bool _isLeader;
    /// <summary>
    /// Stays -1 until ReportBackupAge is first called, and is written out as -1 meaning no backup.
    /// </summary>
    private double _backupAgeHours = -1;
    private bool _retiring;

    /// <summary>Counts one finished render and its duration.</summary>
    public void RenderCompleted(string workspaceId, string layerId, double seconds)
    {
        lock (_gate)
        {
            // A new key starts from the default (0, 0), so two renders of 0.2 and 0.3 seconds give
            // a count of 2 and 0.5 seconds in total.
            var cur = _renders.GetValueOrDefault((workspaceId, layerId));
            _renders[(workspaceId, layerId)] = (cur.Count + 1, cur.Seconds + seconds);
        }
    }

    /// <summary>Counts one failed or incomplete render.</summary>
    public void RenderFailed(string layerId, string reason)
    {
        // Failures are keyed by layer and reason only, so the same layer id in two workspaces
        // shares one counter.
        lock (_gate) _renderFailures[(layerId, reason)] = _renderFailures.GetValueOrDefault((layerId, reason)) + 1;
    }

    /// <summary>Counts one served tile, from the cache or rendered.</summary>
    public void TileServed(bool hit)
    {
        // These counters are not guarded by _gate; each increment is atomic on its own.
        if (hit) Interlocked.Increment(ref _tileHits); else Interlocked.Increment(ref _tileMisses);
    }

    /// <summary>Sets the live node count and whether this node leads.</summary>
    public void ReportCluster(int nodes, bool isLeader)
    {
        lock (_gate) { _clusterNodes = nodes; _isLeader = isLeader; }
    }

    /// <summary>Sets the age of the newest backup in hours; negative when there is none.</summary>
    public void ReportBackupAge(double hours)
    {
        lock (_gate) _backupAgeHours = hours;
    }

    /// <summary>Sets whether this node is being retired.</summary>
    public void ReportRetiring(bool retiring)
    {
        lock (_gate) _retiring = retiring;
    }

    /// <summary>All values in Prometheus text exposition format.</summary>
    public string ToPrometheusText()
    {
        var sb = new StringBuilder();
        // Lines end with a bare \n, as the text format expects. Num uses round-trip invariant
        // formatting, so 0.5 is never written as 0,5.
        void Line(string text) => sb.Append(text).Append('\n');
        string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        // The dictionaries and gauges are written under one lock, so the count and seconds series
        // of a render come from the same state.
        lock (_gate)
        {
            Line("# TYPE mapsystem_renders_total counter");
            foreach (var ((ws, layer), v) in _renders)
                Line($"mapsystem_renders_total{{workspace=\"{Esc(ws)}\",layer=\"{Esc(layer)}\"}} {v.Count}");
            Line("# TYPE mapsystem_render_seconds_total counter");
            foreach (var ((ws, layer), v) in _renders)
                Line($"mapsystem_render_seconds_total{{workspace=\"{Esc(ws)}\",layer=\"{Esc(layer)}\"}} {Num(v.Seconds)}");
            Line("# TYPE mapsystem_render_failures_total counter");
            foreach (var ((layer, reason), n) in _renderFailures)
                Line($"mapsystem_render_failures_total{{layer=\"{Esc(layer)}\",reason=\"{Esc(reason)}\"}} {n}");
            Line("# TYPE mapsystem_tiles_served_total counter");
            // Interlocked.Read keeps the 64-bit read whole on 32-bit platforms.
            Line($"mapsystem_tiles_served_total{{cache=\"hit\"}} {Interlocked.Read(ref _tileHits)}");
            Line($"mapsystem_tiles_served_total{{cache=\"miss\"}} {Interlocked.Read(ref _tileMisses)}");
            Line("# TYPE mapsystem_cluster_nodes gauge");
            Line($"mapsystem_cluster_nodes {_clusterNodes}");
            Line("# TYPE mapsystem_cluster_leader gauge");
            Line($"mapsystem_cluster_leader {(_isLeader ? 1 : 0)}");
            Line("# TYPE mapsystem_backup_age_hours gauge");
            Line($"mapsystem_backup_age_hours {Num(_backupAgeHours)}");
            Line("# TYPE mapsystem_node_retiring gauge");
            Line($"mapsystem_node_retiring {(_retiring ? 1 : 0)}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Escapes backslash first, then double quote and newline, as Prometheus label values require.
    /// Escaping backslash later would double the backslashes just added. Example: a"b is written as
    /// a\"b.
    /// </summary>
    private static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
}
