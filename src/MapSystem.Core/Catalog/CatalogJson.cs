using System.Text.Json;
using System.Text.Json.Nodes;
using MapSystem.Core.Text;

namespace MapSystem.Core.Catalog;

/// <summary>Serializer options shared by the catalog files, the Redis hot copy and the mesh caches.</summary>
public static class CatalogJson
{
    /// <summary>camelCase, indented, case-insensitive on read.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}

/// <summary>Version of the catalog file format and the upgrade of older files.</summary>
public static class CatalogSchema
{
    /// <summary>The schema version this build writes.</summary>
    public const int Current = 1;

    private const string VersionProperty = "schemaVersion";

    /// <summary>The schema version stamped in <paramref name="doc"/>; 1 when none is stamped.</summary>
    public static int VersionOf(JsonObject doc) =>
        doc.TryGetPropertyValue(VersionProperty, out var v) && v is JsonValue jv && jv.TryGetValue<int>(out var n) ? n : 1;

    /// <summary>
    /// Brings <paramref name="doc"/> up to <see cref="Current"/> in place. True when it was changed;
    /// <paramref name="from"/> is the version it had. Throws <see cref="CatalogSchemaTooNewException"/>
    /// for a file written by a newer build.
    /// </summary>
    public static bool MigrateToCurrent(JsonObject doc, out int from)
    {
        from = VersionOf(doc);
        if (from > Current) throw new CatalogSchemaTooNewException(from, Current);
        if (from == Current) return false;
        doc[VersionProperty] = Current;
        return true;
    }
}

/// <summary>A catalog file was written by a newer build than this one.</summary>
public sealed class CatalogSchemaTooNewException : Exception
{
    /// <summary>Creates the exception for a file of <paramref name="fileVersion"/> seen by a build of <paramref name="supportedVersion"/>.</summary>
    public CatalogSchemaTooNewException(int fileVersion, int supportedVersion)
        : base(UiText.T(
            $"Katalog dosyasının şema sürümü {fileVersion}, bu sürüm en çok {supportedVersion} okuyabilir.",
            $"Catalog file schema version {fileVersion} is newer than the {supportedVersion} this build supports."))
    {
        FileVersion = fileVersion;
    }

    /// <summary>Schema version found in the file.</summary>
    public int FileVersion { get; }
}
