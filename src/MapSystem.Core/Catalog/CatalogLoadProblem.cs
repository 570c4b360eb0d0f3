namespace MapSystem.Core.Catalog;

/// <summary>
/// Record of a single file or per-record problem encountered during a
/// catalog load. <see cref="File"/> is the path of the affected file;
/// <see cref="FileVersion"/> is the version read for it, when known.
/// </summary>
public sealed record CatalogLoadProblem(
    string File,
    int? FileVersion,
    string Message);
