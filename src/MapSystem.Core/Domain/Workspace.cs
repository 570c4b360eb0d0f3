using System.Text.Json.Serialization;

namespace MapSystem.Core.Domain;

/// <summary>
/// One workspace of the catalog: its data stores, layers, groups, styles and catalog templates,
/// the services it offers and the users who may manage it. Stored as one JSON file.
/// </summary>
public sealed class Workspace
{
    /// <summary>Stable workspace identifier; also the file name of its catalog file.</summary>
    public required string Id { get; set; }

    /// <summary>Display title.</summary>
    public LocalizedText Title { get; set; } = new();

    /// <summary>Language served when a request names none.</summary>
    public string DefaultLanguage { get; set; } = "tr";

    /// <summary>Languages the workspace is published in.</summary>
    public List<string> Languages { get; set; } = ["tr"];

    /// <summary>Users with a role in this workspace.</summary>
    public List<WorkspaceMember> Members { get; set; } = new();

    /// <summary>Configured data stores.</summary>
    public List<DataStoreConfig> DataStores { get; set; } = new();

    /// <summary>Published layers.</summary>
    public List<LayerConfig> Layers { get; set; } = new();

    /// <summary>Layer groups served as one composite.</summary>
    public List<LayerGroup> LayerGroups { get; set; } = new();

    /// <summary>Styles the layers refer to.</summary>
    public List<StyleConfig> Styles { get; set; } = new();

    /// <summary>Catalog listings built from the layers.</summary>
    public List<CatalogTemplateConfig> CatalogTemplates { get; set; } = new();

    /// <summary>Services switched on for the workspace; <see cref="ServiceProtocols.None"/> means all.</summary>
    public ServiceProtocols EnabledServices { get; set; }

    /// <summary>The services in force: <see cref="EnabledServices"/>, or every service when none is set.</summary>
    [JsonIgnore]
    public ServiceProtocols EffectiveServices =>
        EnabledServices == ServiceProtocols.None ? ServiceProtocols.All : EnabledServices;

    /// <summary>INSPIRE identity; null when never configured.</summary>
    public InspireConfig? Inspire { get; set; }

    /// <summary>Catalog schema version the file was written with.</summary>
    public int SchemaVersion { get; set; } = Catalog.CatalogSchema.Current;

    /// <summary>True when any of the services in <paramref name="protocol"/> is switched on.</summary>
    public bool IsServiceEnabled(ServiceProtocols protocol) => (EffectiveServices & protocol) != 0;

    /// <summary>True when <paramref name="username"/> has a role in the workspace.</summary>
    public bool HasMember(string? username) => RoleOf(username) is not null;

    /// <summary>The role of <paramref name="username"/>, or null when the user is no member.</summary>
    public string? RoleOf(string? username) =>
        username is null ? null : Members.FirstOrDefault(m => Eq(m.Username, username))?.Role;

    /// <summary>The layer with the given id, or null.</summary>
    public LayerConfig? FindLayer(string id) => Layers.FirstOrDefault(l => Eq(l.Id, id));

    /// <summary>The data store with the given id, or null.</summary>
    public DataStoreConfig? FindDataStore(string id) => DataStores.FirstOrDefault(d => Eq(d.Id, id));

    /// <summary>The style with the given id, or null.</summary>
    public StyleConfig? FindStyle(string id) => Styles.FirstOrDefault(s => Eq(s.Id, id));

    /// <summary>The layer group with the given id, or null.</summary>
    public LayerGroup? FindLayerGroup(string id) => LayerGroups.FirstOrDefault(g => Eq(g.Id, id));

    /// <summary>The catalog template with the given id, or null.</summary>
    public CatalogTemplateConfig? FindCatalogTemplate(string id) => CatalogTemplates.FirstOrDefault(t => Eq(t.Id, id));

    private static bool Eq(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A user's role in one workspace.</summary>
public sealed class WorkspaceMember
{
    /// <summary>User name.</summary>
    public string Username { get; set; } = "";

    /// <summary>Role name, e.g. "Admin" or "Editor".</summary>
    public string Role { get; set; } = "";
}
