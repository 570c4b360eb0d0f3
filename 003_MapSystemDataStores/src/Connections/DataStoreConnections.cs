namespace MapSystem.DataStores.Connections;

/// <summary>
/// Anchors the namespace MapSystem.DataStores.Connections that the UI imports; each data store opens
/// its own connections (SqlSpatialDataStore, GeoPackageDataStore, ...), so nothing else stands here.
/// </summary>
public static class DataStoreConnections
{
}
