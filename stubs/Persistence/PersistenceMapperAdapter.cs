// Stand-in for the modelling framework's persistence mapper adapter (not available here): binds a
// database mapper to one type system and gives callers direct database connections next to the
// ordinary fetch and update.
using System;
using Eco.DataRepresentation;
using Eco.Persistence.Connection;
using Eco.Services;

namespace Eco.Persistence.PersistenceMapperDb
{
    public class PersistenceMapperAdapter : IPersistenceMapper
    {
        public PersistenceMapperAdapter(Eco.Handles.PersistenceMapperDb persistenceMapperDb, ITypeSystemService typeSystemService)
        {
            PersistenceMapperDb = persistenceMapperDb ?? throw new ArgumentNullException(nameof(persistenceMapperDb));
            TypeSystemService = typeSystemService;
        }

        public Eco.Handles.PersistenceMapperDb PersistenceMapperDb { get; }

        public ITypeSystemService TypeSystemService { get; }

        /// <summary>A pooled connection (opened); give it back with ReturnDatabaseConnection.</summary>
        public IDatabase RetrieveDatabaseConnection() => PersistenceMapperDb.GetDatabaseConnection(false);

        public void ReturnDatabaseConnection(IDatabase database) => PersistenceMapperDb.ReturnDatabaseConnection(database);

        public void Fetch(ObjectIdList idList, out Datablock datablock, int[] memberIdList)
        {
            PersistenceMapperDb.Fetch(idList, out datablock, memberIdList);
        }

        public void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            PersistenceMapperDb.Update(datablock, precondition, out translationList, out version, out syncVersion, out result);
        }
    }
}
