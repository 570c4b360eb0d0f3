using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace MapSystem.Tests.Support;

/// <summary>
/// Hosts the program's own start (Program) on a fresh, empty data directory. Extra settings
/// (e.g. <c>MapSystem:Redis</c>) override appsettings.json.
/// </summary>
public sealed class MapSystemFactory : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> _settings;

    public MapSystemFactory(IDictionary<string, string?>? settings = null, string? dataDirectory = null)
    {
        DataDirectory = dataDirectory ?? Path.Combine(Path.GetTempPath(), "mapsystem-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDirectory);
        _settings = new Dictionary<string, string?>
        {
            ["MapSystem:DataDirectory"] = DataDirectory,
            ["MapSystem:Orchestrator:NodeAddress"] = "http://127.0.0.1",
        };
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>()) _settings[key] = value;
    }

    /// <summary>The data directory this host runs on.</summary>
    public string DataDirectory { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in _settings) builder.UseSetting(key, value);
    }
}

/// <summary>Where the outside services of the tests are (.ci/services starts them).</summary>
public static class TestEnv
{
    public static string Postgres =>
        Environment.GetEnvironmentVariable("MAPSYSTEM_TEST_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=mapsystem_test";

    public static string Redis => Environment.GetEnvironmentVariable("MAPSYSTEM_TEST_REDIS") ?? "127.0.0.1:6379";
}
