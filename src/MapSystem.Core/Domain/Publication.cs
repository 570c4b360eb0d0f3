namespace MapSystem.Core.Domain;

/// <summary>
/// OGC/service protocol that a layer can be exposed through. Publication is the
/// authorization gate: a protocol is exposed only when it is explicitly
/// registered, and the target layer is in Published state (unless the workspace
/// is in view mode).
/// </summary>
[Flags]
public enum ServiceProtocols
{
    /// <summary>
    /// Flags combine; a protocol is enabled only when its bit is set.
    /// </summary>
    None = 0,

    // OGC API family
    OgcApiFeatures   = 1 << 0,
    OgcApiTiles      = 1 << 1,
    OgcApiMaps       = 1 << 2,
    OgcApiStyles     = 1 << 3,
    OgcApiCoverages  = 1 << 4,
    /// <summary>
    /// Gaps between bit groups leave room for new protocols without renumbering stored values.
    /// </summary>
    OgcApiProcesses  = 1 << 5,   // reserved
    OgcApiRecords    = 1 << 6,

    // Legacy OGC
    Wms  = 1 << 10,
    Wmts = 1 << 11,
    Wfs  = 1 << 12,
    Wcs  = 1 << 13,
    Wps  = 1 << 14,              // reserved
    Csw  = 1 << 15,

    // Practical presets
    DefaultVector  = OgcApiFeatures | OgcApiTiles | OgcApiMaps | Wms | Wmts | Wfs,
    DefaultRaster  = OgcApiTiles | OgcApiMaps | Wms | Wmts,
    /// <summary>
    /// Includes the reserved Processes and Wps bits, so All also enables protocols that are not
    /// served yet.
    /// </summary>
    All            = OgcApiFeatures | OgcApiTiles | OgcApiMaps | OgcApiStyles | OgcApiCoverages | OgcApiProcesses | OgcApiRecords
                   | Wms | Wmts | Wfs | Wcs | Wps | Csw
}

/// <summary>
/// Stored by number, so a new member must be added at the end.
/// </summary>
public enum LayerStatus
{
    /// <summary>Incomplete / not configured (cannot be published).</summary>
    Draft,
    /// <summary>On service.</summary>
    Published,
    /// <summary>Off service on purpose (admin action).</summary>
    Stopped,
    /// <summary>Publication is blocked (e.g. source unreachable).</summary>
    Error
}
