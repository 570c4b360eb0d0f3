// Stand-in for the ShapefileDataReader of the shapefile package that no registry here serves.
// It has only the members ShapefileDataStore calls and hands the reading on to the served
// NetTopologySuite.IO.Esri.Shapefile reader.
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;

namespace NetTopologySuite.IO;

/// <summary>Forward-only reader of a shapefile's records: ordinal 0 is the geometry, ordinal f + 1
/// the dBase field f.</summary>
public sealed class ShapefileDataReader : IDisposable
{
    private readonly ShapefileReader _reader;

    /// <summary>Opens the .shp (with its .dbf beside it); geometries are built by the factory.</summary>
    public ShapefileDataReader(string shpPath, GeometryFactory factory)
    {
        _reader = Shapefile.OpenRead(shpPath, new ShapefileReaderOptions { Factory = factory });
        DbaseHeader = new DbaseHeaderInfo(_reader.Fields);
    }

    /// <summary>The dBase fields of the file.</summary>
    public DbaseHeaderInfo DbaseHeader { get; }

    /// <summary>The current record's geometry.</summary>
    public Geometry? Geometry => _reader.Geometry;

    /// <summary>Moves to the next record; false at the end.</summary>
    public bool Read() => _reader.Read();

    /// <summary>Ordinal 0 is the geometry; ordinal f + 1 the value of dBase field f.</summary>
    public object? GetValue(int ordinal) => ordinal == 0 ? _reader.Geometry : _reader.Fields[ordinal - 1].Value;

    /// <summary>Closes the files.</summary>
    public void Dispose() => _reader.Dispose();
}

/// <summary>The dBase fields of a shapefile.</summary>
public sealed class DbaseHeaderInfo(DbfFieldCollection fields)
{
    /// <summary>Number of dBase fields.</summary>
    public int NumFields => fields.Count;

    /// <summary>The fields in file order.</summary>
    public DbfFieldCollection Fields => fields;
}
