/*
 * Exercises the sign-in form, session queries, user management and lockout through /api/auth, and
 * checks which writes need a session. Most tests sign in with the first-run admin account through
 * AdminClient, create more accounts with POST /api/auth/users and sign in as them on separate
 * clients, each with its own cookies. The last test starts two app instances with the same Redis
 * settings and a random key prefix. It checks that a cookie issued by one instance is accepted by
 * the other. It needs the Redis server named by TestEnv.Redis and removes its key afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MapSystem.Core.Catalog;
using MapSystem.Core.Domain;
using MapSystem.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Xunit;

namespace MapSystem.Tests.Admin;

/// <summary>Sign-in and user management through /api/auth, on the program's own user store.</summary>
public sealed class AuthApiTests
{
    [Fact]
    public async Task Admin_signs_in_and_manages_users()
    {
        using var factory = new MapSystemFactory();
        var client = await AdminClient.SignedInAdminAsync(factory);

        // /api/auth/me describes the session: an authenticated flag, the user name and the role
        // name.
        var me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.True(me.GetProperty("authenticated").GetBoolean());
        Assert.Equal("admin", me.GetProperty("username").GetString());
        Assert.Equal("Admin", me.GetProperty("role").GetString());

        var created = await client.PostAsJsonAsync("/api/auth/users", new { username = "bob", password = "secret-1", role = "Editor" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // The quotes make the check match a JSON string value, not any text that merely contains
        // the name.
        Assert.Contains("\"bob\"", await client.GetStringAsync("/api/auth/users"));
        // users.json in the data directory holds the account, its password only hashed.
        var stored = await File.ReadAllTextAsync(Path.Combine(factory.DataDirectory, "users.json"));
        Assert.Contains("bob", stored);
        Assert.DoesNotContain("secret-1", stored);
        // A fresh client signs in with the new account; a redirect to "/" is the success case that
        // LoginAsync reports.
        Assert.Equal("/", await AdminClient.LoginAsync(AdminClient.Create(factory), "bob", "secret-1"));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/auth/users/bob")).StatusCode);
        Assert.DoesNotContain("\"bob\"", await client.GetStringAsync("/api/auth/users"));
        // The admin account, even when spelled in capitals, must be refused with 400. Its
        // protection therefore cannot rest on the exact case of the name.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.DeleteAsync("/api/auth/users/ADMIN")).StatusCode);
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_account()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        // A random suffix keeps this account's name apart from every other account in the run.
        var name = "lock-" + Guid.NewGuid().ToString("N")[..8];
        await admin.PostAsJsonAsync("/api/auth/users", new { username = name, password = "right-pass", role = "Viewer" });

        var client = AdminClient.Create(factory);
        // Failures one to four redirect with error=1, and the fifth redirects with error=locked,
        // so five failures set the lock. LoginAsync also checks that each answer is a 302.
        for (var i = 1; i <= 4; i++) Assert.Equal("/login?error=1", await AdminClient.LoginAsync(client, name, "wrong"));
        Assert.Equal("/login?error=locked", await AdminClient.LoginAsync(client, name, "wrong"));
        // Locked: even the right password is turned away.
        Assert.Equal("/login?error=locked", await AdminClient.LoginAsync(client, name, "right-pass"));
    }

    [Fact]
    public async Task Non_admins_are_refused_user_management()
    {
        using var factory = new MapSystemFactory();
        var admin = await AdminClient.SignedInAdminAsync(factory);
        await admin.PostAsJsonAsync("/api/auth/users", new { username = "viewer", password = "viewer-pass", role = "Viewer" });

        var viewer = AdminClient.Create(factory);
        // A viewer can sign in but must get 403 when it lists users or creates them, even if it
        // asks for the Admin role. A client with no session gets 403 as well.
        Assert.Equal("/", await AdminClient.LoginAsync(viewer, "viewer", "viewer-pass"));
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/api/auth/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden,
            (await viewer.PostAsJsonAsync("/api/auth/users", new { username = "x", password = "xxxxxx", role = "Admin" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await AdminClient.Create(factory).GetAsync("/api/auth/users")).StatusCode);
    }

    [Fact]
    public async Task Api_writes_need_a_session_and_change_nothing_without_one()
    {
        using var factory = new MapSystemFactory();
        // The workspace is created through the catalog writer taken from DI, so no HTTP write is
        // needed for setup and the anonymous style post targets a workspace that exists.
        await factory.Services.GetRequiredService<ICatalogWriter>().UpsertWorkspaceAsync(new Workspace { Id = "sec" });
        // The anonymous client is built before the admin signs in; each client has its own cookie
        // store, so the admin's sign-in gives it no session.
        var anonymous = AdminClient.Create(factory);
        var admin = await AdminClient.SignedInAdminAsync(factory);
        // 55 is the marker value: the checks below expect it to be absent after the anonymous
        // write and present after the admin's write.
        var settings = new { maxCpuPercent = 55, maxMemoryPercent = 80, maxGpuPercent = 80 };

        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.PutAsJsonAsync("/api/settings/resources", settings)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.PostAsJsonAsync("/api/workspaces/sec/styles", new { id = "s1" })).StatusCode);
        // Layer x does not exist, yet the expected answer to both the seed post and the pin post
        // is 403, not 400 or 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.PostAsJsonAsync("/api/seed", new { workspace = "sec", layer = "x", minZoom = 0, maxZoom = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.PostAsJsonAsync("/api/cluster/pins", new { layer = "sec:x", nodes = new[] { "n" } })).StatusCode);
        // These two checks confirm that the refused writes changed nothing: the CPU limit is not
        // 55, and the workspace has no style s1.
        Assert.NotEqual(55, (await admin.GetFromJsonAsync<JsonElement>("/api/settings/resources")).GetProperty("maxCpuPercent").GetInt32());
        Assert.Null(factory.Services.GetRequiredService<ICatalog>().GetWorkspace("sec")!.FindStyle("s1"));

        // The same requests, sent with the admin session, succeed.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/settings/resources", settings)).StatusCode);
        Assert.Equal(55, (await admin.GetFromJsonAsync<JsonElement>("/api/settings/resources")).GetProperty("maxCpuPercent").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/workspaces/sec/styles", new { id = "s1" })).StatusCode);
        Assert.False((await anonymous.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("authenticated").GetBoolean());
    }

    [Fact]
    public async Task Sign_in_cookie_holds_on_another_node_through_the_redis_key_ring()
    {
        // A random 10-character prefix keeps this run's keys apart in the shared Redis. The
        // finally block deletes prefix + ":dataprotection-keys", which the two nodes share.
        var prefix = "mstest-" + Guid.NewGuid().ToString("N")[..10];
        var settings = new Dictionary<string, string?> { ["MapSystem:Redis"] = TestEnv.Redis, ["MapSystem:RedisKeyPrefix"] = prefix };
        try
        {
            // Two factories with the same settings act as two nodes of one deployment.
            using var nodeA = new MapSystemFactory(settings);
            using var nodeB = new MapSystemFactory(settings);
            var login = await AdminClient.Create(nodeA).PostAsync("/api/auth/login-form", new FormUrlEncodedContent(
                new Dictionary<string, string> { ["username"] = "admin", ["password"] = "admin" }));
            // Besides Redis, node A is expected to write key-*.xml files into the keys folder
            // under its own data directory.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(nodeA.DataDirectory, "keys"), "key-*.xml"));

            var onB = AdminClient.Create(nodeB);
            // Only the name=value part of each Set-Cookie header, the text before the first ';',
            // is copied into a Cookie header on node B's client, because the cookie was issued to
            // a client of node A.
            onB.DefaultRequestHeaders.Add("Cookie", login.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
            var me = await onB.GetFromJsonAsync<JsonElement>("/api/auth/me");
            Assert.Equal("admin", me.GetProperty("username").GetString());
        }
        finally
        {
            // The cleanup runs even when an assertion fails, so no key ring is left in Redis.
            using var redis = await ConnectionMultiplexer.ConnectAsync(TestEnv.Redis);
            await redis.GetDatabase().KeyDeleteAsync(prefix + ":dataprotection-keys");
        }
    }
}
