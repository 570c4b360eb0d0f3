using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace MapSystem.Ogc.Ows;

/// <summary>
/// WFS unscoped-access naming: a feature type provided by a non-default workspace is addressed as
/// <c>{workspaceId}:{layerId}</c> and rendered in the namespace
/// <c>https://maps.example/features/{workspaceId}</c>. These helpers move
/// between the short qualified form and the full namespace URI a client declares with
/// <c>xmlns:prefix="…"</c>.
/// </summary>
internal static class WfsNamespaces
{
    private const string Base = "https://maps.example/features";

    public static string Feature(string workspaceId) => Base + "/" + workspaceId;

    /// <summary>Recover the workspace id from a <c>https://maps.example/features/{ws}</c> URI, or <c>null</c> when the namespace is not one of ours.</summary>
    public static string? WorkspaceOf(string namespaceUri)
    {
        // The trailing slash in the prefix test keeps a namespace such as the bare base, or one
        // that only starts with the same letters, from matching; the scheme and host compare
        // case-insensitively.
        if (!namespaceUri.StartsWith(Base + "/", StringComparison.OrdinalIgnoreCase))
            return null;
        // Slicing past the base and slash, then trimming slashes, turns ".../features/roads/" into
        // "roads"; a URI ending at the slash yields an empty string, which callers treat as no
        // workspace.
        return namespaceUri[(Base.Length + 1)..].Trim('/');
    }

    /// <summary>
    /// Map a KVP <c>TYPENAMES</c> value onto the catalog's layer id. The namespaces parameter declares the
    /// prefix in use (<c>NAMESPACES=xmlns(ws,https://maps.example/features/{id})</c>); without such a
    /// binding the name is returned as typed.
    /// </summary>
    public static string ResolveKvpTypeName(string qualified, string? namespacesParam)
    {
        if (string.IsNullOrWhiteSpace(namespacesParam))
            return qualified;

        int colon = qualified.IndexOf(':');
        // A leading colon or no colon means there is no prefix to resolve, so the name passes
        // through unchanged.
        if (colon <= 0)
            return qualified;
        string prefix = qualified[..colon];
        string local = qualified[(colon + 1)..];

        // Each xmlns(prefix,uri) group binds one prefix; only the first binding of the matching
        // prefix is used, even if later ones repeat it.
        foreach (Match m in Regex.Matches(namespacesParam, @"xmlns\(\s*([^,()]*)\s*,\s*([^)]+)\)"))
        {
            if (!string.Equals(m.Groups[1].Value.Trim(), prefix, StringComparison.Ordinal))
                continue;
            string? ws = WorkspaceOf(m.Groups[2].Value.Trim());
            // A prefix bound to a foreign namespace keeps the name exactly as typed rather than
            // dropping its prefix.
            return ws is { Length: > 0 } ? ws + ":" + local : qualified;
        }
        return qualified;
    }

    /// <summary>
    /// Map a POX <c>&lt;wfs:TypeName&gt;</c> value onto the catalog's layer id by resolving its prefix against
    /// the element's namespace declarations into a <c>https://maps.example/features/{ws}</c> URI. The default
    /// workspace's feature types are unqualified, so a default-namespace reference already carries the right id.
    /// </summary>
    public static string ResolveTypeName(string qualified, XElement scopeElement)
    {
        int colon = qualified.IndexOf(':');
        if (colon <= 0)
            return qualified;

        string prefix = qualified[..colon];
        string local = qualified[(colon + 1)..];

        // Prefix lookup walks the element's in-scope declarations, so a binding made on an
        // ancestor also resolves.
        XNamespace? ns = scopeElement.GetNamespaceOfPrefix(prefix);
        if (ns is null)
            return qualified;

        string? ws = WorkspaceOf(ns.NamespaceName);
        return ws is { Length: > 0 } ? ws + ":" + local : qualified;
    }
}
