/*
 * Tests that a workspace written through the catalog lands as a JSON file under the data directory
 * and is read back whole by the next start, with its connection string not in plain text, and that
 * a file whose schemaVersion is above CatalogSchema.Current is reported as a problem, not loaded,
 * and left unchanged when a write for the same id throws.
 */
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MapSystem.Tests.Core;

/// <summary>The catalog as the program wires it: CatalogService over FileCatalogStore in the data directory.</summary>
public sealed class CatalogTests
{
    [Fact]
    public async Task A_workspace_written_through_the_catalog_is_saved_and_loaded_by_the_next_start()
    {
        string dataDir;
        // The first factory is disposed before the second starts on the same data directory, so
        // the second sees only what was saved to disk.
        using (var first = new MapSystemFactory())
        {
            dataDir = first.DataDirectory;
            var writer = first.Services.GetRequiredService<ICatalogWriter>();
            await writer.UpsertWorkspaceAsync(new Workspace
            {
                Id = "roundtrip",
                Title = LocalizedText.Of("tr", "Gidiş dönüş"),
                DataStores = { new DataStoreConfig { Id = "pg", Kind = DataStoreKind.PostGis, ConnectionString = "Host=db;Password=secret" } },
            });

            // Each workspace is a file named by its id under workspaces/.
            var file = Path.Combine(dataDir, "workspaces", "roundtrip.json");
            Assert.True(File.Exists(file));
            // The connection string is stored protected, never in plain text.
            Assert.DoesNotContain("secret", await File.ReadAllTextAsync(file));
        }

        using var second = new MapSystemFactory(dataDirectory: dataDir);
        var ws = second.Services.GetRequiredService<ICatalog>().GetWorkspace("roundtrip");
        Assert.NotNull(ws);
        Assert.Equal("Gidiş dönüş", ws.Title.Resolve("tr"));
        // The connection string comes back in full, so the protected form stored in the file is
        // turned back on load.
        Assert.Equal("Host=db;Password=secret", ws.FindDataStore("pg")!.ConnectionString);
    }

    [Fact]
    public async Task A_file_of_a_newer_schema_is_neither_loaded_nor_overwritten()
    {
        // A new temporary directory holds only the hand-written file before the program starts on
        // it.
        var dataDir = Path.Combine(Path.GetTempPath(), "mapsystem-test-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(dataDir, "workspaces", "future.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The raw text is kept so the file can be compared after the failed write.
        var text = $$"""{ "id": "future", "schemaVersion": {{CatalogSchema.Current + 1}} }""";
        await File.WriteAllTextAsync(file, text);

        using var factory = new MapSystemFactory(dataDirectory: dataDir);
        Assert.Null(factory.Services.GetRequiredService<ICatalog>().GetWorkspace("future"));
        var problem = Assert.Single(factory.Services.GetRequiredService<ICatalogStore>().Problems);
        Assert.Equal(CatalogSchema.Current + 1, problem.FileVersion);

        // Upserting the same id must throw rather than replace the newer file.
        await Assert.ThrowsAsync<CatalogSchemaTooNewException>(() =>
            factory.Services.GetRequiredService<ICatalogWriter>().UpsertWorkspaceAsync(new Workspace { Id = "future" }));
        Assert.Equal(text, await File.ReadAllTextAsync(file));
    }
}
