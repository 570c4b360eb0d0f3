using System.Linq;
using MapSystem.Orchestrator;
using MapSystem.Rendering;
using MapSystem.Tiles.Cache;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace MapSystem.Ogc;

/// <summary>
/// Moves a pre-built tile pyramid between nodes - the "data replication" half of the
/// distributed-caching story.
///
/// Why a separate path. A miss can be served inline one tile at a time; a missing 10GB pyramid
/// cannot - that would pin an HTTP worker and let the client's timeout, not the transfer, decide
/// the outcome. So the long transfer runs here and the request path stays snappy.
///
/// Peer routes used:
///  - /api/cluster/gossip/pyramid-file    stream the one tile database, never rows
///  - /api/cluster/gossip/pull-pyramid    "copy this from that node"
/// </summary>
public sealed class TilePyramidTransfer
{
    /// <summary>
    /// A pushed copy: "copy this pyramid from that node to me". The direction matches how cluster
    /// commands read, and it means the node that owns the decision can be any node or an operator,
    /// not just the receiving one.
    /// </summary>
    public sealed record PullCommand(string SourceAddress, string Workspace, string Layer, string GridSet, string Format, string? Style);

    /// <summary>Synchronous answer to a pull command, so an operator or the coordinator sees the verdict.</summary>
    public sealed record PullReply(bool Ok, string Message, long Bytes);

    readonly TileCacheAdmin _admin;
    readonly IRasterTileStore _raster;
    readonly PeerClient _peers;
    readonly ILogger<TilePyramidTransfer> _logger;

    // One transfer at a time per node. A 10GB download plus a sqlite swap is a heavy job: running
    // two in parallel doubles disk and memory pressure and makes neither finish sooner.
    readonly SemaphoreSlim _gate = new(1, 1);

    public TilePyramidTransfer(TileCacheAdmin admin, IRasterTileStore raster, PeerClient peers, ILogger<TilePyramidTransfer> logger)
    {
        _admin = admin;
        _raster = raster;
        _peers = peers;
        _logger = logger;
    }

    /// <summary>What this node can serve from disk.</summary>
    public IReadOnlyList<PyramidInventoryItem> Inventory(string? workspace = null, string? layer = null) =>
        _admin.Pyramids(workspace, layer)
            .Select(p => new PyramidInventoryItem(p.WorkspaceId, p.LayerId, p.GridSet, p.Format, p.StyleId, p.TileCount, p.SizeBytes))
            .ToList();

    /// <summary>The local file for one pyramid, or null if this node does not have it.</summary>
    public string? LocalFile(PyramidRef pyramid) =>
        _admin.Pyramids(pyramid.Workspace, pyramid.Layer)
            .FirstOrDefault(p => string.Equals(p.GridSet, pyramid.GridSet, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(p.Format, pyramid.Format, StringComparison.OrdinalIgnoreCase)
                              && string.Equals(p.StyleId ?? "", pyramid.Style ?? "", StringComparison.OrdinalIgnoreCase))
            ?.FilePath;

    /// <summary>
    /// Copy one pyramid's database from the source node into this node's tile directory.
    ///
    /// The file is replaced, never appended or merged: it is downloaded next to the target and
    /// then moved over it.
    /// </summary>
    public async Task<(bool Ok, string Message, long Bytes)> PullAsync(string sourceAddress, PyramidRef pyramid, CancellationToken ct = default)
    {
        // Without a tile directory there is nowhere to place the file, so this bails out before
        // taking the gate.
        if (string.IsNullOrWhiteSpace(_raster.Directory))
            return (false, "This node has no disk-backed tile cache.", 0L);

        // The wait happens before the try, so a cancelled wait throws to the caller and never
        // reaches the finally, which means Release only runs for a gate that was actually
        // acquired.
        await _gate.WaitAsync(ct);
        try
        {
            var query = $"?workspace={Uri.EscapeDataString(pyramid.Workspace)}&layer={Uri.EscapeDataString(pyramid.Layer)}" +
                        $"&gridset={Uri.EscapeDataString(pyramid.GridSet)}&format={Uri.EscapeDataString(pyramid.Format)}" +
                        (string.IsNullOrEmpty(pyramid.Style) ? "" : "&style=" + Uri.EscapeDataString(pyramid.Style!));

            // Replace the file this node would use for this pyramid - the same one it would create
            // on demand, or the one it already had. Reusing the name keeps the cache directory the
            // single source of truth; a second file for the same pyramid would just be a leak.
            var local = LocalFile(pyramid);
            // FileNameFor is only a fallback when no local file exists. An existing pyramid keeps
            // its current path even if that differs from the canonical name.
            var file = !string.IsNullOrEmpty(local) ? local! : FileNameFor(pyramid);
            if (string.IsNullOrEmpty(file))
                return (false, $"Unknown pyramid format '{pyramid.Format}'; refusing to guess a file name.", 0L);

            var target = !string.IsNullOrEmpty(local) ? local! : Path.Combine(_raster.Directory!, file);
            // The download lands beside the target, in the same directory, so the later move
            // replaces the file in one step. A failed or partial download leaves the live file
            // untouched.
            var temp = target + ".incoming";

            var bytes = await _peers.DownloadAsync(sourceAddress, "/api/cluster/gossip/pyramid-file" + query, temp, ct);
            // A zero-byte result is treated as failure, and the partial temp file is removed so it
            // cannot linger in the tile directory.
            if (bytes <= 0)
            {
                if (File.Exists(temp)) File.Delete(temp);
                return (false, $"{sourceAddress} did not return the pyramid.", 0L);
            }

            // The layer's cached state describes the old file; invalidate it before the move, as
            // invalidating also drops the tiles of the file in place.
            _raster.InvalidateLayer(pyramid.Workspace, pyramid.Layer, pyramid.GridSet, pyramid.Format);

            // Releasing pooled sqlite connections first is what lets the file actually be replaced
            // on Windows.
            SqliteConnection.ClearAllPools();
            // This must come after the pool clear. It overwrites the target, so readers on this
            // node see either the old database or the new one, never a half-written file.
            File.Move(temp, target, overwrite: true);

            _logger.LogInformation("Pulled pyramid {Pyramid} ({Bytes} bytes) from {Source}.", pyramid.Describe(), bytes, sourceAddress);
            return (true, $"{pyramid.Describe()} copied from {sourceAddress}.", bytes);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pulling pyramid {Pyramid} from {Source} failed.", pyramid.Describe(), sourceAddress);
            // Every failure, including cancellation after the gate was taken, is turned into a
            // false result with the exception message instead of being rethrown.
            return (false, ex.Message, 0L);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Ask <paramref name="targetAddress"/> to copy the pyramid from this node in one call.
    /// Returns whether the target said yes.
    /// </summary>
    public async Task<bool> PushAsync(string targetAddress, string selfAddress, PyramidRef pyramid, CancellationToken ct = default)
    {
        var reply = await _peers.PostAsync<PullReply?>(
            targetAddress, "/api/cluster/gossip/pull-pyramid",
            new PullCommand(selfAddress, pyramid.Workspace, pyramid.Layer, pyramid.GridSet, pyramid.Format, pyramid.Style), ct);
        // A null reply or a reply with Ok false both count as refusal. Exceptions from PostAsync
        // are not caught here.
        return reply?.Ok == true;
    }

    /// <summary>
    /// The canonical file name for a pyramid that has no file on this node yet.
    /// </summary>
    static string? FileNameFor(PyramidRef p)
    {
        // Lowercases and turns every character other than a letter, digit or '-' into '-', so
        // "Roads_Main" becomes "roads-main". Distinct names can therefore collide: "a_b" and "a.b"
        // both become "a-b".
        static string Slug(string s) => new(s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray());

        // Vector formats get one file per workspace and layer, with no grid set or style in the
        // name, so every vector pyramid of a layer maps to the same file.
        if (p.Format.Contains("pbf", StringComparison.OrdinalIgnoreCase) || p.Format.Contains("mvt", StringComparison.OrdinalIgnoreCase))
            return $"{Slug(p.Workspace)}__{Slug(p.Layer)}.mbtiles";

        // Order matters: a format naming both jpeg and png resolves to jpg because jpeg is tested
        // first. Anything matching none of the three yields null.
        var ext = p.Format.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || p.Format.Contains("jpg", StringComparison.OrdinalIgnoreCase) ? "jpg"
                : p.Format.Contains("webp", StringComparison.OrdinalIgnoreCase) ? "webp"
                : p.Format.Contains("png", StringComparison.OrdinalIgnoreCase) ? "png" : null;
        if (ext is null) return null;
        var style = string.IsNullOrEmpty(p.Style) ? "" : "__s" + Slug(p.Style!);
        // For workspace "Base", layer "Roads", grid set "EPSG:3857", format "image/png" and style
        // "Night", this gives "base__roads__epsg-3857__png__snight.mbtiles".
        return $"{Slug(p.Workspace)}__{Slug(p.Layer)}__{Slug(p.GridSet)}__{ext}{style}.mbtiles";
    }
}
