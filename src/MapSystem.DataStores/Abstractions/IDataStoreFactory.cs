/*
 * Turns a data store configuration into an opened IDataStore instance.
 */
using MapSystem.Core.Domain;

namespace MapSystem.DataStores.Abstractions;

public interface IDataStoreFactory
{
    IDataStore Open(DataStoreConfig config);
}
