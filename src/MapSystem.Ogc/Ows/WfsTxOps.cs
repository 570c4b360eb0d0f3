/*
 * Immutable operation records built by WfsTransaction.Parse; HandleAsync switches on each record's
 * concrete type to insert, update or delete features.
 */
using NetTopologySuite.Geometries;

namespace MapSystem.Ogc.Ows;

public abstract record WfsTxOp(string TypeName);

public sealed record WfsTxInsert(string TypeName, Dictionary<string, object> Attributes, Geometry Geometry) : WfsTxOp(TypeName);

/// <summary>
/// Fid is the filter's id with any "layer." qualifier stripped; Geometry is null when no Property
/// value parsed as GML.
/// </summary>
public sealed record WfsTxUpdate(string TypeName, string Fid, Dictionary<string, object> Attributes, Geometry Geometry) : WfsTxOp(TypeName);

public sealed record WfsTxDelete(string TypeName, string Fid) : WfsTxOp(TypeName);
