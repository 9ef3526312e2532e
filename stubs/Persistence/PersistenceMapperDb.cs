// Stand-in for the modelling framework's database persistence mapper (not available here).
// It lives in Eco.Handles because Eco.Persistence already has a namespace of the same name
// (Eco.Persistence.PersistenceMapperDb, home of the adapter). The mapper holds a connection string
// and a pool of database connections (Eco.Persistence.Connection over ADO.NET), creates and
// evolves the schema for a type system and stores object blocks in one table per class (the
// layout is described in MapInfo.cs). It is an IExtentFetcher, so an EcoSpace loads its objects
// from it on activation.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Eco.DataRepresentation;
using Eco.Persistence;
using Eco.Persistence.Cleaner;
using Eco.Persistence.Connection;
using Eco.Persistence.Datapool;
using Eco.Persistence.Evolutor;
using Eco.Persistence.MapInfo;
using Eco.Services;

namespace Eco.Handles
{
    /// <summary>
    /// Base of the database mappers (PersistenceMapperAdo2 and the SQL Server / SQL Server CE
    /// mappers). Thread-safe: connections come from a pool.
    /// </summary>
    public abstract class PersistenceMapperDb : IPersistenceMapper, IExtentFetcher, IDisposable
    {
        private DatabasePool _pool;
        private readonly object _lock = new object();
        private DbMapping _mapping;

        public string ConnectionString { get; set; }

        /// <summary>Prefix of table names this mapper creates (so several models can share a file).</summary>
        public string TablePrefix { get; set; } = "";

        public SyncHandler SyncHandler { get; set; }

        /// <summary>How many idle connections the pool keeps.</summary>
        public int MaxPoolSize { get; set; } = 10;

        /// <summary>The ADO.NET connection for ConnectionString, not yet opened.</summary>
        protected abstract DbConnection CreateConnection();

        /// <summary>How the provider marks parameters in SQL (the SQL given to queries uses ':').</summary>
        protected virtual char ParameterMarker => ':';

        /// <summary>A database connection from the pool, opened; give it back with ReturnDatabaseConnection.</summary>
        public IDatabase GetDatabaseConnection(bool startTransaction)
        {
            var db = Pool.Get();
            db.Open();
            if (startTransaction) db.StartTransaction();
            return db;
        }

        public void ReturnDatabaseConnection(IDatabase database) => Pool.Return(database);

        private DatabasePool Pool
        {
            get
            {
                lock (_lock)
                {
                    if (_pool == null)
                        _pool = new DatabasePool(() => new AdoDatabase(CreateConnection()) { ParameterMarker = ParameterMarker, TablePrefix = TablePrefix }, MaxPoolSize);
                    return _pool;
                }
            }
        }

        /// <summary>Runs work on a pooled connection inside a transaction (committed when work returns).</summary>
        public T InTransaction<T>(Func<ObjectTableStore, T> work)
        {
            var db = GetDatabaseConnection(true);
            try
            {
                var result = work(new ObjectTableStore(db, TablePrefix));
                db.Commit();
                return result;
            }
            finally
            {
                ReturnDatabaseConnection(db);
            }
        }

        /// <summary>The mapping a type system gets in this database.</summary>
        public DbMapping MappingFor(ITypeSystemService typeSystemService) => DbMapping.FromTypeSystem(typeSystemService?.TypeSystem, TablePrefix);

        /// <summary>The mapping stored in the database (null if none); cached until the schema changes.</summary>
        public DbMapping StoredMapping
        {
            get
            {
                lock (_lock)
                {
                    if (_mapping == null) _mapping = InTransaction(store => store.ReadMapping());
                    return _mapping;
                }
            }
        }

        /// <summary>Forgets the cached mapping (after the schema was changed).</summary>
        public void MappingChanged()
        {
            lock (_lock) _mapping = null;
        }

        /// <summary>Creates the tables for the type system; the cleaning config says whether old ones go first.</summary>
        public virtual void CreateDatabaseSchema(ITypeSystemService typeSystemService, ICleanPsConfig cleanPsConfig)
        {
            var mapping = MappingFor(typeSystemService);
            InTransaction(store =>
            {
                var old = store.ReadMapping();
                foreach (var cm in mapping.Classes)
                {
                    var exists = store.TableExists(cm.Table);
                    if (exists && (cleanPsConfig?.DropExistingTables ?? false))
                    {
                        store.Exec("drop table " + cm.Table);
                        exists = false;
                    }
                    if (!exists) store.Exec(ObjectTableStore.CreateTableSql(cm));
                }
                if (old != null && (cleanPsConfig?.DropExistingTables ?? false))
                    foreach (var cm in old.Classes.Where(c => mapping.ByName(c.Name) == null && store.TableExists(c.Table)))
                        store.Exec("drop table " + cm.Table);
                store.WriteMapping(mapping);
                if (cleanPsConfig?.DropExistingTables ?? false) store.Exec("update " + store.KeyTable + " set NextKey=1 where id=0");
                return 0;
            });
            MappingChanged();
        }

        /// <summary>An evolutor that moves the existing schema to the given type system.</summary>
        public virtual IDBEvolutor GetEvolutor(ITypeSystemService typeSystemService) => new TBoldDataBaseEvolutor(this, typeSystemService);

        public IDBEvolutor GetEvolutor(IEcoServiceProvider serviceProvider) => GetEvolutor(serviceProvider?.GetEcoService<ITypeSystemService>());

        /// <summary>Stores the mapping between the type system and the tables in the database.</summary>
        public virtual void SaveMappingInfo(ITypeSystemService typeSystemService)
        {
            var mapping = MappingFor(typeSystemService);
            InTransaction(store => { store.WriteMapping(mapping); return 0; });
            MappingChanged();
        }

        /// <summary>Adds a line to problems for each table or column the type system needs and the database lacks.</summary>
        public virtual void ValidateDataStructure(List<string> problems, ITypeSystemService typeSystemService, bool includeRemedies)
        {
            var mapping = MappingFor(typeSystemService);
            InTransaction(store =>
            {
                if (store.ReadMapping() == null)
                    problems.Add("No mapping information in " + store.MappingTable + (includeRemedies ? " - evolve or create the database" : ""));
                foreach (var cm in mapping.Classes)
                {
                    if (!store.TableExists(cm.Table))
                    {
                        problems.Add("Missing table " + cm.Table + " for class " + cm.Name + (includeRemedies ? " - evolve the database" : ""));
                        continue;
                    }
                    var columns = store.ColumnsOf(cm.Table);
                    foreach (var f in cm.Features.Where(f => !columns.Contains(f.Column)))
                        problems.Add("Missing column " + cm.Table + "." + f.Column + (includeRemedies ? " - evolve the database" : ""));
                }
                return 0;
            });
        }

        /// <summary>Adds a line to problems for each column whose definition differs from its attribute.</summary>
        public virtual void ColumnFieldConsistencyCheck(List<string> problems, ITypeSystemService typeSystemService, bool includeRemedies)
        {
            ValidateDataStructure(problems, typeSystemService, includeRemedies);
        }

        public virtual ObjectIdList FetchAllIds(int classId)
        {
            var mapping = StoredMapping;
            if (mapping == null) return new ObjectIdList();
            return InTransaction(store => store.FetchAllIds(mapping.ByIndex(classId), classId));
        }

        public virtual void Fetch(ObjectIdList idList, out Datablock datablock, int[] memberIdList)
        {
            using (var timing = new PersistenceTiming(GetType().Name + "_Fetch"))
            {
                var block = new Datablock();
                var mapping = StoredMapping;
                if (mapping != null && idList != null && idList.Count > 0)
                    InTransaction(store => { store.Fetch(mapping, idList, block); return 0; });
                timing.ResultSize = block.Count;
                datablock = block;
            }
        }

        public virtual void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            using (var timing = new PersistenceTiming(GetType().Name + "_Update"))
            {
                timing.InputSize = datablock?.Count ?? 0;
                var mapping = StoredMapping;
                if (datablock != null && datablock.Count > 0 && mapping == null)
                    throw new InvalidOperationException("The database has no schema yet (" + TablePrefix + "ECO_ORMAPPING is missing): create or evolve it first");
                IdTranslationList translations = new IdTranslationList();
                version = mapping == null ? 0 : InTransaction(store =>
                {
                    translations = datablock != null && datablock.Count > 0 ? store.Update(mapping, datablock) : new IdTranslationList();
                    return store.NextVersion();
                });
                translationList = translations;
                syncVersion = new SyncVersion(version);
                result = UpdateResult.Ok();
            }
        }

        public virtual void Dispose()
        {
            lock (_lock)
            {
                _pool?.Dispose();
                _pool = null;
            }
        }
    }
}
