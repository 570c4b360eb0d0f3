using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using MapSystem.Core.Configuration;
using MapSystem.Core.Runtime;

namespace MapSystem.Core.Runtime;

/// <summary>
/// Stores uploaded icon images on disk and hands them to the renderer. Bytes are cached in
/// memory because a single icon may be drawn at a thousand points in one tile.
/// </summary>
public sealed class StyleIconStore
{
    /// <summary>
    /// The extensions that are kept as given and their served media types; anything else is renamed
    /// from the content type.
    /// </summary>
    private static readonly Dictionary<string, string> Ext = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".svg"] = "image/svg+xml",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
    };

    /// <summary>Creates a store rooted under the configured data directory.</summary>
    public StyleIconStore(IOptions<MapSystemCoreOptions> options)
    {
        var root = options.Value.DataDirectory;
        var abs = Path.IsPathRooted(root) ? root : Path.Combine(AppContext.BaseDirectory, root);
        _dir = Path.Combine(abs, "style-icons");
        // Created at construction so later saves can write without checking for the directory.
        Directory.CreateDirectory(_dir);
    }

    private readonly string _dir;
    /// <summary>
    /// Keys ignore case, like the extension table.
    /// </summary>
    private readonly ConcurrentDictionary<string, (byte[] Bytes, string ContentType)> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Maps an uploaded content type to the stored extension, or null if unsupported.</summary>
    public static string? ExtensionFor(string contentType) => contentType.ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/svg" or "image/svg+xml" => ".svg",
        "image/jpg" or "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "image/webp" => ".webp",
        _ => null,
    };

    /// <summary>
    /// Stores <paramref name="bytes"/> and returns an identifier. The identifier embeds a
    /// short content hash so re-uploading the same image cannot collide with another one.
    /// </summary>
    public async Task<string> SaveAsync(string fileName, byte[] bytes, string contentType, CancellationToken ct = default)
    {
        var ext = Path.GetExtension(fileName);
        // An extension outside the table is replaced, so a stored name only ends in a listed
        // extension.
        if (string.IsNullOrEmpty(ext) || !Ext.ContainsKey(ext))
        {
            // Unknown content types fall back to ".png".
            ext = ExtensionFor(contentType) ?? ".png";
        }

        var stem = Slug(Path.GetFileNameWithoutExtension(fileName));
        if (stem.Length == 0)
        {
            // Used when the name has no letters, digits, '-' or '_' left after slugging.
            stem = "ikon";
        }

        // First 8 hex characters (32 bits) of the SHA-256, lowercased; the same bytes under the
        // same name give the same id and overwrite that file.
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).AsSpan(0, 8).ToString().ToLowerInvariant();
        var id = $"{stem}-{digest}{ext}";
        await File.WriteAllBytesAsync(Path.Combine(_dir, id), bytes, ct);
        // Cached after the write, so the cache does not hold an entry whose write failed.
        _cache[id] = (bytes, Ext.GetValueOrDefault(ext, "application/octet-stream"));
        return id;
    }

    /// <summary>The bytes and media type for <paramref name="id"/>, or null when unknown.</summary>
    public (byte[] Bytes, string ContentType)? Load(string id)
    {
        // Rejects ids with separators or "..", so a path cannot leave the icon directory.
        if (!IsSafeId(id))
        {
            return null;
        }

        if (_cache.TryGetValue(id, out var hit))
        {
            return hit;
        }

        var path = Path.Combine(_dir, id);
        if (!File.Exists(path))
        {
            return null;
        }

        var bytes = File.ReadAllBytes(path);
        // The media type comes from the id's extension, which matches what SaveAsync wrote.
        var ct = Ext.GetValueOrDefault(Path.GetExtension(id), "application/octet-stream");
        var entry = (bytes, ct);
        _cache[id] = entry;
        return entry;
    }

    /// <summary>Raster bytes only (no SVG), or null — what the glyph decoder consumes.</summary>
    public byte[]? LoadRaster(string id)
    {
        var got = Load(id);
        // SVG entries yield null because only raster bytes are returned here.
        return got is { ContentType: var ct } && !ct.Contains("svg", StringComparison.OrdinalIgnoreCase)
            ? got.Value.Bytes
            : null;
    }

    /// <summary>All stored icon identifiers.</summary>
    public IReadOnlyList<string> List()
    {
        try
        {
            return Directory.GetFiles(_dir)
                .Select(Path.GetFileName)
                .Where(n => n is not null)
                .ToList()!;
        }
        catch
        {
            // Any failure reading the directory lists as empty.
            return Array.Empty<string>();
        }
    }

    /// <summary>Deletes an icon; returns false when it does not exist.</summary>
    public bool Delete(string id)
    {
        if (!IsSafeId(id))
        {
            return false;
        }

        // Dropped from the cache even when no file exists.
        _cache.TryRemove(id, out _);
        var path = Path.Combine(_dir, id);
        if (!File.Exists(path))
        {
            return false;
        }

        File.Delete(path);
        return true;
    }

    private static bool IsSafeId(string id) =>
        !string.IsNullOrWhiteSpace(id) && !id.Contains('/') && !id.Contains('\\') && !id.Contains("..");

    private static string Slug(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (char.IsLetterOrDigit(ch) || ch is '-' or '_')
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        // Hyphens are trimmed only at the ends; underscores remain. Example: "-My Icon!-" becomes
        // "myicon".
        return sb.ToString().Trim('-');
    }
}
