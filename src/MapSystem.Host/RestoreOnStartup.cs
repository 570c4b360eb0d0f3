using System.IO;
using System.IO.Compression;
using MapSystem.Core.Configuration;
using MapSystem.Ogc;

namespace MapSystem.Host;

/// <summary>
/// Starts a restore staged through the API, BEFORE any store has been opened.
///
/// The running app keeps its file handles and connections to the live data directory, so it
/// cannot restore itself in place — that is what staging is for. If a staged archive and its
/// marker are present, the live directory is renamed out of the way, the archive is extracted,
/// and ONLY THEN does the host continue starting.
///
/// Rolling back matters: a restore that half-applies would leave the node running against a
/// mix of old and new files. The previous directory is renamed aside rather than deleted, and
/// put back if the extraction fails.
/// </summary>
public static class RestoreOnStartup
{
    public static void ApplyPendingRestore(MapSystemCoreOptions core, Action<string> log)
    {
        var dataDir = Path.IsPathRooted(core.DataDirectory)
            ? core.DataDirectory
            : Path.Combine(AppContext.BaseDirectory, core.DataDirectory);

        var markerPath = BackupApiEndpoints.MarkerPath(dataDir);
        var stagedArchive = Path.Combine(BackupApiEndpoints.StagingDirectory(dataDir), "restore.zip");

        if (!File.Exists(markerPath))
            return;

        if (!File.Exists(stagedArchive))
        {
            log("Restore marker found but the archive is missing (" + stagedArchive + "); ignoring.");
            // A marker without an archive is cleared, so the check does not repeat on every start.
            TryDelete(markerPath);
            return;
        }

        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss");
        // The timestamp in the name keeps repeated restores from colliding; for example, data
        // becomes data.onceki-20240101-120000. Trimming the separator keeps the suffix on the
        // directory name rather than inside it.
        var previous = dataDir.TrimEnd(Path.DirectorySeparatorChar) + ".onceki-" + stamp;

        log($"Staged restore found. Applying {stagedArchive} -> {dataDir} (previous kept at {previous}).");

        var hadData = Directory.Exists(dataDir);
        var movedAside = false;
        try
        {
            if (Directory.Exists(dataDir))
            {
                Directory.Move(dataDir, previous);
                movedAside = true;
            }

            // Extraction targets a fresh, empty directory, so no old files mix with the restored
            // ones.
            Directory.CreateDirectory(dataDir);
            ZipFile.ExtractToDirectory(stagedArchive, dataDir, overwriteFiles: true);

            // Re-apply the tight permissions the archive may have lost on a foreign filesystem.
            Harden(Path.Combine(dataDir, "keys"), directory: true);
            Harden(Path.Combine(dataDir, "node.token"), directory: false);
            Harden(Path.Combine(dataDir, "users.json"), directory: false);

            // The marker is removed only after a successful extraction and hardening; removing it
            // earlier would lose the restore if startup crashed midway.
            TryDelete(markerPath);
            TryDelete(stagedArchive);

            log("Restore applied. Previous data directory kept at " + previous + ".");
        }
        catch (Exception ex)
        {
            log("Restore FAILED: " + ex.Message + ". Rolling back to the previous data directory.");
            try
            {
                // Deletes dataDir only when it was created by this restore, either after moving
                // the old one aside or when none existed; a directory that was never moved is left
                // in place.
                if (Directory.Exists(dataDir) && (movedAside || !hadData))
                    Directory.Delete(dataDir, recursive: true);
                // The moved-aside copy exists only if the earlier move succeeded, so this restores
                // exactly what was renamed.
                if (Directory.Exists(previous))
                    Directory.Move(previous, dataDir);
            }
            catch (Exception rollbackEx)
            {
                log("Rollback also failed: " + rollbackEx.Message);
            }

            // The marker is also removed on failure, so a bad archive is not retried on every
            // start. The staged archive stays in place.
            TryDelete(markerPath);
        }
    }

    private static void Harden(string path, bool directory)
    {
        try
        {
            if (directory)
            {
                if (!Directory.Exists(path)) return;
                // The directory needs execute permission to be traversed; the files inside get
                // owner read and write only.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                foreach (var f in Directory.EnumerateFiles(path))
                    File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            else if (File.Exists(path))
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch
        {
            // Best-effort.
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}
