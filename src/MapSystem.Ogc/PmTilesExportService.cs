/*
 * Exports a vector layer's tiles into a PMTiles file as background jobs. Start checks the layer,
 * the zoom range and the tile count, registers a Job in an in-memory dictionary and launches
 * RunAsync on a long-running task. RunAsync visits every z/x/y inside the layer extent, fetches
 * each tile through ITileService and adds the non-empty ones to a PmTilesWriter. It then writes a
 * ".part" file and moves it to its final name. Progress counters and state live on the Job, which
 * callers read through Jobs and Get and can stop through Cancel; application shutdown also cancels
 * running jobs.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using MapSystem.Core.Catalog;
using MapSystem.Core.Configuration;
using MapSystem.Core.Domain;
using MapSystem.Tiles;
using MapSystem.Tiles.Archives;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MapSystem.Ogc;

/// <summary>
/// Renders a vector layer's tile pyramid and packs it into a PMTiles archive.
/// Runs in the background with progress; finished archives are written to the export directory rather
/// than being held in memory.
/// </summary>
public sealed class PmTilesExportService
{
    /// <summary>
    /// Start compares this limit against CountTiles before any rendering begins.
    /// </summary>
    public const int MaxTiles = 2_000_000;

    private readonly ITileService _tiles;
    private readonly ICatalog _catalog;
    private readonly ILogger<PmTilesExportService> _log;
    private readonly CancellationToken _stopping;
    public string ExportDirectory { get; }

    /// <summary>
    /// Keyed by Job.Id; Cancel and Get look up entries here.
    /// </summary>
    private readonly ConcurrentDictionary<string, Job> _jobs = new();

    public PmTilesExportService(ITileService tiles, ICatalog catalog, IOptions<MapSystemCoreOptions> options, IHostApplicationLifetime lifetime, ILogger<PmTilesExportService> log)
    {
        _tiles = tiles;
        _catalog = catalog;
        _log = log;
        _stopping = lifetime.ApplicationStopping;
        var dataDir = options.Value.DataDirectory;
        // A relative DataDirectory is resolved against the application base directory, not the
        // working directory.
        var dataRoot = Path.IsPathRooted(dataDir) ? dataDir : Path.Combine(AppContext.BaseDirectory, dataDir);
        ExportDirectory = Path.Combine(dataRoot, "exports");
        Directory.CreateDirectory(ExportDirectory);
    }

    /// <summary>
    /// Newest first, ordered by construction time.
    /// </summary>
    public IEnumerable<Job> Jobs => _jobs.Values.OrderByDescending(j => j.Started);

    public Job? Get(string id) => _jobs.TryGetValue(id, out var job) ? job : null;

    /// <summary>Total tile count a pyramid over <paramref name="wgs84"/> for these zooms will hold.</summary>
    public static long CountTiles(BoundingBox wgs84, int minZ, int maxZ)
    {
        // Counts are summed in long because one zoom level can exceed int: the whole world at z=22
        // is 4,194,304 squared, about 1.76e13 tiles. For the world at zooms 0 to 1, the total is 1
        // + 4 = 5.
        long n = 0;
        for (var z = minZ; z <= maxZ; z++)
        {
            var (x0, y0, x1, y1) = Range(wgs84, z);
            n += (long)(x1 - x0 + 1) * (y1 - y0 + 1);
        }

        return n;
    }

    public (Job? Job, string? Error) Start(string workspace, string layer, int minZoom, int maxZoom)
    {
        var resolved = _catalog.ResolveLayer(workspace, layer);
        if (resolved is null)
        {
            return (null, $"Layer '{workspace}:{layer}' not found.");
        }

        if (resolved.Layer.Kind == LayerKind.Raster)
        {
            return (null, "PMTiles export is for vector layers.");
        }

        if (minZoom < 0 || maxZoom > 22 || minZoom > maxZoom)
        {
            return (null, "Zoom range must satisfy 0 <= minZoom <= maxZoom <= 22.");
        }

        // A missing or invalid layer extent falls back to the whole world.
        var extent = resolved.Layer.Extent is { IsValid: true } e ? e : BoundingBox.World;
        var total = CountTiles(extent, minZoom, maxZoom);
        if (total > MaxTiles)
        {
            return (null, $"{total:N0} tiles exceed the {MaxTiles:N0} limit; narrow the zoom range.");
        }

        // Only a queued or running job for the same workspace and layer blocks a new one; finished
        // jobs do not.
        if (_jobs.Values.Any(j => j.State is "queued" or "running" && j.Workspace == workspace && j.Layer == layer))
        {
            return (null, "An export for this layer is already running.");
        }

        // The id is the first 12 hex characters of a new GUID.
        var job = new Job
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Workspace = workspace,
            Layer = layer,
            MinZoom = minZoom,
            MaxZoom = maxZoom,
            Total = total
        };
        _jobs[job.Id] = job;
        // The returned task is discarded, so RunAsync's own catch blocks are the only place
        // outcomes are recorded. Unwrap yields the inner async task, and CancellationToken.None
        // keeps the start itself from being skipped.
        _ = Task.Factory.StartNew(() => RunAsync(job, extent), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        return (job, null);
    }

    /// <summary>Cancel a running job (the partial file is discarded). Returns false if unknown or finished.</summary>
    public bool Cancel(string id)
    {
        var job = Get(id);
        if (job is null || job.State is not ("queued" or "running"))
        {
            return false;
        }

        // Takes effect at the next per-tile cancellation check or inside GetTileAsync, and
        // RunAsync then marks the job "cancelled".
        job.Cts.Cancel();
        return true;
    }

    private async Task RunAsync(Job job, BoundingBox extent)
    {
        // Linking the tokens lets either Cancel or application shutdown stop the loop.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(job.Cts.Token, _stopping);
        var ct = cts.Token;
        // The name depends only on workspace, layer and zoom range, so exporting the same range
        // again replaces the earlier archive.
        var stem = $"{job.Workspace}__{job.Layer}-z{job.MinZoom}-{job.MaxZoom}";
        var final = Path.Combine(ExportDirectory, stem + ".pmtiles");
        var tmp = final + ".part";
        job.State = "running";
        try
        {
            using var writer = new PmTilesWriter();
            for (var z = job.MinZoom; z <= job.MaxZoom; z++)
            {
                var (x0, y0, x1, y1) = Range(extent, z);
                for (var x = x0; x <= x1; x++)
                {
                    for (var y = y0; y <= y1; y++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var tile = await _tiles.GetTileAsync(new TileRequest(job.Workspace, job.Layer, z, x, y), ct);
                        // Done counts every visited tile so it reaches Total, while Written counts
                        // only non-empty tiles; both use Interlocked because other threads read
                        // them during the run.
                        if (!tile.IsEmpty)
                        {
                            writer.AddTile(z, x, y, tile.Content);
                            Interlocked.Increment(ref job.Written);
                        }

                        Interlocked.Increment(ref job.Done);
                    }
                }
            }

            // An export in which every tile was empty is reported as failed instead of producing
            // an empty archive.
            if (writer.TileCount == 0)
            {
                throw new InvalidOperationException("The layer produced no tiles in this zoom range.");
            }

            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                // The archive is written with the name "workspace:layer", a single vector layer
                // named after the layer, and the extent as its bounds.
                writer.WriteTo(
                    fs,
                    $"{job.Workspace}:{job.Layer}",
                    [job.Layer],
                    (extent.MinX, extent.MinY, extent.MaxX, extent.MaxY));
            }

            // The final path appears only after the archive is fully written to the .part file.
            File.Move(tmp, final, overwrite: true);
            job.FileName = Path.GetFileName(final);
            job.FileBytes = new FileInfo(final).Length;
            job.State = "done";
            _log.LogInformation("PMTiles export {Name}: {Tiles} tiles ({Unique} unique), {Bytes} bytes", job.FileName, writer.TileCount, writer.UniqueTileCount, job.FileBytes);
        }
        catch (OperationCanceledException)
        {
            job.State = "cancelled";
        }
        catch (Exception ex)
        {
            job.State = "failed";
            job.Error = ex.Message;
            _log.LogWarning(ex, "PMTiles export {Job} failed", job.Id);
        }
        finally
        {
            // After cancellation or failure this removes a leftover .part file; after success the
            // move has already removed it. Errors while deleting are ignored.
            job.Finished = DateTimeOffset.UtcNow;
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
            }
        }
    }

    private static (int X0, int Y0, int X1, int Y1) Range(BoundingBox b, int z)
    {
        // Web Mercator tile indices with row 0 at the north, so MaxY gives the top row Y0 and MinY
        // gives the bottom row Y1. At z=1 (n=2), lon 0 maps to column 1, lon 180 maps to 2 and is
        // clamped to 1, and lat 0 maps to row 1.
        var n = 1 << z;
        int Col(double lon) => Math.Clamp((int)Math.Floor((lon + 180d) / 360d * n), 0, n - 1);
        int Row(double lat)
        {
            // Latitudes are clamped to the Web Mercator limit of about ±85.05°, where the
            // projection reaches the edge of the square tile grid.
            var clampedLat = Math.Clamp(lat, -85.05112878, 85.05112878);
            var latRad = clampedLat * Math.PI / 180d;
            return Math.Clamp((int)Math.Floor((1d - Math.Log(Math.Tan(latRad) + 1d / Math.Cos(latRad)) / Math.PI) / 2d * n), 0, n - 1);
        }

        return (Col(b.MinX), Row(b.MaxY), Col(b.MaxX), Row(b.MinY));
    }

    public sealed class Job
    {
        internal CancellationTokenSource Cts { get; } = new();
        public required string Id { get; init; }
        public required string Workspace { get; init; }
        public required string Layer { get; init; }
        public required int MinZoom { get; init; }
        public required int MaxZoom { get; init; }
        public required long Total { get; init; }
        /// <summary>
        /// Public fields rather than properties, so Interlocked.Increment can take them by ref.
        /// </summary>
        public long Done;
        public long Written;
        /// <summary>
        /// Moves from "queued" to "running" on the background task, then to "done", "cancelled" or
        /// "failed".
        /// </summary>
        public string State { get; set; } = "queued";
        public string? Error { get; set; }
        public string? FileName { get; set; }
        public long? FileBytes { get; set; }
        public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset? Finished { get; set; }
    }
}
