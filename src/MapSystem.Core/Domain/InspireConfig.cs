namespace MapSystem.Core.Domain;

/// <summary>Per-service INSPIRE identity.</summary>
public sealed class InspireConfig
{
    /// <summary>True when INSPIRE output is enabled for the service.</summary>
    public bool Enabled { get; set; }

    /// <summary>Member state or organisation responsible for the service.</summary>
    public string? ContactOrganisation { get; set; }

    /// <summary>Responsible-organisation contact email.</summary>
    public string? ContactEmail { get; set; }

    /// <summary>Namespace for unique resource identifiers.</summary>
    public string? IdentifierNamespace { get; set; }
}
