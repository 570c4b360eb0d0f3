/*
 * Keeps admin users as salted PBKDF2 hashes in a JSON file and checks logins against them.
 * LoadAsync reads the file once into _users, and ValidateAsync and ListAsync read that cached list
 * directly. UpsertAsync and DeleteAsync go through ChangeAsync, which copies the list, applies the
 * change, writes the file through SaveAsync and only then swaps the copy in. _gate serialises the
 * first load and every write.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MapSystem.Core.Configuration;
using Microsoft.Extensions.Options;

namespace MapSystem.Core.Security;

/// <summary>
/// The program's own user store: <c>users.json</c> in the data directory (the file backup and
/// restore carry). Passwords are kept as salted PBKDF2-SHA256 hashes. On first run the store holds
/// the account the login page names, admin/admin with role Admin.
/// </summary>
public sealed class FileUserService : IUserService
{
    /// <summary>
    /// The iteration count is not stored with each user, so changing it makes every existing hash
    /// fail to verify.
    /// </summary>
    private const int Iterations = 100_000;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private List<StoredUser>? _users;

    /// <summary>Creates the store over <c>users.json</c> under the configured data directory.</summary>
    public FileUserService(IOptions<MapSystemCoreOptions> options)
    {
        var root = options.Value.DataDirectory;
        // A relative DataDirectory is resolved against the application's base directory, not the
        // current working directory.
        _path = Path.Combine(Path.IsPathRooted(root) ? root : Path.Combine(AppContext.BaseDirectory, root), "users.json");
    }

    /// <inheritdoc />
    public async Task<AppUser?> ValidateAsync(string username, string password, CancellationToken ct = default)
    {
        var users = await LoadAsync(ct);
        var user = users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
        // An unknown user and an empty password both return null before any hash is computed.
        if (user is null || string.IsNullOrEmpty(password)) return null;
        var hash = Hash(password, Convert.FromBase64String(user.Salt));
        // FixedTimeEquals takes the same time wherever the bytes first differ. The returned user
        // carries the stored spelling of the name, not the typed one.
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(user.Hash))
            ? new AppUser { Username = user.Username, Role = user.Role }
            : null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AppUser>> ListAsync(CancellationToken ct = default) =>
        (await LoadAsync(ct)).Select(u => new AppUser { Username = u.Username, Role = u.Role }).ToList();

    /// <inheritdoc />
    public async Task UpsertAsync(string username, string password, string role, CancellationToken ct = default)
    {
        // Each upsert draws a fresh 16-byte salt. The costly hash is computed before the gate is
        // taken, so other writers do not wait on it.
        var salt = RandomNumberGenerator.GetBytes(16);
        var stored = new StoredUser(username, role, Convert.ToBase64String(salt), Convert.ToBase64String(Hash(password, salt)));
        await ChangeAsync(users =>
        {
            // Removing the name in any case and then adding replaces an existing user, takes this
            // call's spelling and moves the entry to the end of the file.
            users.RemoveAll(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
            users.Add(stored);
        }, ct);
    }

    /// <inheritdoc />
    public Task DeleteAsync(string username, CancellationToken ct = default) =>
        ChangeAsync(users => users.RemoveAll(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)), ct);

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);

    private async Task<List<StoredUser>> LoadAsync(CancellationToken ct)
    {
        // Fast path once loaded. The second check under the gate stops two first callers from both
        // reading or creating the file.
        if (_users is { } cached) return cached;
        await _gate.WaitAsync(ct);
        try
        {
            if (_users is not null) return _users;
            if (File.Exists(_path))
            {
                await using var s = File.OpenRead(_path);
                // A file holding JSON null yields an empty list, with no users at all. After this
                // load this instance does not read the file again, so edits made on disk are not
                // picked up.
                _users = await JsonSerializer.DeserializeAsync<List<StoredUser>>(s, cancellationToken: ct) ?? new();
            }
            else
            {
                // First run: the account the login page names.
                var salt = RandomNumberGenerator.GetBytes(16);
                _users = new() { new StoredUser("admin", "Admin", Convert.ToBase64String(salt), Convert.ToBase64String(Hash("admin", salt))) };
                await SaveAsync(_users, ct);
            }
            return _users;
        }
        finally { _gate.Release(); }
    }

    private async Task ChangeAsync(Action<List<StoredUser>> change, CancellationToken ct)
    {
        // LoadAsync takes and releases _gate itself, so it must run before the gate is taken here.
        // SemaphoreSlim is not reentrant, and waiting on it twice would deadlock.
        var users = await LoadAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            // Changing a copy leaves the list that ValidateAsync and ListAsync may be reading
            // untouched. If SaveAsync throws, _users keeps the old list.
            var copy = new List<StoredUser>(users);
            change(copy);
            await SaveAsync(copy, ct);
            _users = copy;
        }
        finally { _gate.Release(); }
    }

    private async Task SaveAsync(List<StoredUser> users, CancellationToken ct)
    {
        // The data directory may not exist yet on first run.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        var fileOptions = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        // On Unix a newly created temp file is readable and writable by its owner only, and the
        // rename carries that mode over to users.json.
        if (!OperatingSystem.IsWindows()) fileOptions.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        // Written with default options, so property names keep their C# casing, unlike the
        // camelCase CatalogJson options.
        await using (var s = new FileStream(tmp, fileOptions))
            await JsonSerializer.SerializeAsync(s, users, new JsonSerializerOptions { WriteIndented = true }, ct);
        // Writing users.json.tmp and then moving it over users.json means an interrupted write
        // leaves the previous file in place rather than a truncated one.
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>One entry of users.json.</summary>
    private sealed record StoredUser(string Username, string Role, string Salt, string Hash);
}
