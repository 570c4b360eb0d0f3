/*
 * Checks backups through the admin API: GET /api/backup returns a zip, /api/backup/inspect reads
 * its manifest, and /api/backup/stage queues the zip for the next start of the app. The restore
 * test runs two app instances one after the other on the same data directory. The first makes a
 * backup, deletes a workspace and stages the backup; the second must show the workspace again and
 * nothing staged. The refusal test expects 403 for backup calls without a session, and expects
 * those refusals in the audit log.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MapSystem.Tests.Support;
using Xunit;

namespace MapSystem.Tests.Admin;

/// <summary>Backup download, inspection and staging, and the restore the next start applies.</summary>
public sealed class BackupApiTests
{
    [Fact]
    public async Task Staged_backup_is_restored_on_the_next_start_and_audited()
    {
        // The staging folder sits beside the data directory, so the test gives it a parent of its own.
        var parent = Path.Combine(Path.GetTempPath(), "mapsystem-backup-" + Guid.NewGuid().ToString("N"));
        var dataDir = Path.Combine(parent, "data");
        try
        {
            // Disposing this first instance at the end of the block stops it before the second
            // instance starts on the same directory.
            using (var factory = new MapSystemFactory(dataDirectory: dataDir))
            {
                var client = await AdminClient.SignedInAdminAsync(factory);
                Assert.True((await client.PostAsJsonAsync("/api/workspaces", new { id = "backed-up" })).IsSuccessStatusCode);

                // The zip is taken while the workspace exists, so only a restore from it can bring
                // the workspace back after the deletion below.
                var zip = await client.GetByteArrayAsync("/api/backup");
                var inspect = await client.PostAsync("/api/backup/inspect", ZipForm(zip));
                var manifest = await inspect.Content.ReadFromJsonAsync<JsonElement>();
                // The manifest must report the key ring, the users and the workspace list, and the
                // list must include backed-up.
                Assert.True(manifest.GetProperty("hasKeyRing").GetBoolean());
                Assert.True(manifest.GetProperty("hasUsers").GetBoolean());
                Assert.Contains(manifest.GetProperty("workspaces").EnumerateArray(), w => w.GetProperty("id").GetString() == "backed-up");

                Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/workspaces/backed-up")).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/backup/stage", ZipForm(zip))).StatusCode);
                // Before the restart the stage reports staged true. After the restart it must
                // report false, so applying the backup clears the stage.
                Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/backup/stage")).GetProperty("staged").GetBoolean());

                // Audit entries record the method and path, and this includes the inspect and
                // stage posts.
                var audit = await client.GetStringAsync("/api/audit");
                Assert.Contains("POST /api/backup/inspect", audit);
                Assert.Contains("POST /api/backup/stage", audit);
            }

            using (var restarted = new MapSystemFactory(dataDirectory: dataDir))
            {
                // admin/admin still signs in on the restarted instance, which now has the users
                // from the backup.
                var client = await AdminClient.SignedInAdminAsync(restarted);
                Assert.Contains("\"backed-up\"", await client.GetStringAsync("/api/workspaces"));
                Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/backup/stage")).GetProperty("staged").GetBoolean());
            }
        }
        finally
        {
            // A folder still held open can make deletion throw IOException; the test ignores it so
            // that cleanup cannot fail the test.
            try { Directory.Delete(parent, recursive: true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task Backup_is_refused_without_admin_rights_and_the_refusal_audited()
    {
        using var factory = new MapSystemFactory();
        var anonymous = AdminClient.Create(factory);
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync("/api/backup")).StatusCode);
        // Three bytes are not a zip, yet the expected answer is 403, not a format error.
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.PostAsync("/api/backup/stage", ZipForm([1, 2, 3]))).StatusCode);
        // Refusals are audited, reads included.
        var audit = await (await AdminClient.SignedInAdminAsync(factory)).GetStringAsync("/api/audit");
        // The match is on the serialized text, so it depends on action coming directly before
        // status with no whitespace between them.
        Assert.Contains("\"action\":\"GET /api/backup\",\"status\":403", audit);
    }

    /// <summary>
    /// Sends the bytes as multipart field file, with the file name backup.zip and the content type
    /// application/zip.
    /// </summary>
    private static MultipartFormDataContent ZipForm(byte[] zip)
    {
        var file = new ByteArrayContent(zip);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        return new MultipartFormDataContent { { file, "file", "backup.zip" } };
    }
}
