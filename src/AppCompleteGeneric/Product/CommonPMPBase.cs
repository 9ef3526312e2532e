using System;
using System.Collections.Generic;
using AppCompleteGenericCommon;
using Eco.Data.SqlServer;
using Eco.DataRepresentation;
using Eco.Persistence;
using Eco.Services;
using DatabaseIdentity = MDriven.MDrivenServer.DatabaseIdentity;

namespace AppCompleteGeneric
{
    /// <summary>
    /// Base of the server's persistence mapper providers: each provider serves one database
    /// identity (the admin database or an app slot) with the SQL mapper configured for it
    /// (GetConfiguredSQLPMapper). Instances are singletons per provider type
    /// (PersistenceMapperProvider.GetInstance); the WCF and Web API services and the server's own
    /// spaces get their mappers from them.
    /// </summary>
    public abstract class CommonPMPBase : PersistenceMapperProvider
    {
        protected CommonPMPBase()
        {
        }

        /// <summary>
        /// The database this provider serves.
        /// </summary>
        public abstract DatabaseIdentity DatabaseIdentity { get; }

        /// <summary>
        /// The SQL mapper configured for this provider's database (asked once per instance).
        /// </summary>
        protected override IPersistenceMapper CreatePersistenceMapper(ITypeSystemService typeSystemService)
        {
            return GetConfiguredSQLPMapper(DatabaseIdentity);
        }

        private bool _reCreateDueToErrors;

        /// <summary>
        /// Set when this provider's mapper is known to be broken (for example a connection that
        /// failed with a trust error, Site.Master / MDSBaseC): the provider is released at once,
        /// so the next use (Instance) builds a new provider with a new mapper from the current
        /// configuration. Work already holding this instance finishes with it.
        /// </summary>
        public bool ReCreateDueToErrors
        {
            get { return _reCreateDueToErrors; }
            set
            {
                _reCreateDueToErrors = value;
                if (value)
                {
                    Common.CentralLogging("PMP " + Common.GetDatabaseIdAsString(DatabaseIdentity) + ": released to be recreated after errors");
                    ReleaseInstance(GetType());
                }
            }
        }

        #region Configuration of the SQL mappers

        /// <summary>
        /// A database other than the embedded one, set for an app slot by its ACApplication
        /// (AlternateConnectionString / ConnectionType).
        /// </summary>
        class AlternateConnection
        {
            public string ConnectionString;
            public ConnectionType ConnectionType;
        }

        static readonly Dictionary<DatabaseIdentity, AlternateConnection> _alternateConnections = new Dictionary<DatabaseIdentity, AlternateConnection>();

        /// <summary>
        /// Points an app slot at the database of its ACApplication: an empty connection string or
        /// ConnectionType.Local means the embedded database. Called by the watch loop on every
        /// round; when the setting differs from the one in use, the slot's provider is released so
        /// that the next use builds a mapper for the new database.
        /// </summary>
        public static void InitAlternateConnection(DatabaseIdentity dbid, string alternateConnectionString, ConnectionType connectionType)
        {
            if (dbid == DatabaseIdentity.Invalid || dbid == DatabaseIdentity.Admin)
                return;
            var wanted = string.IsNullOrEmpty(alternateConnectionString) || connectionType == ConnectionType.Local
                ? null
                : new AlternateConnection() { ConnectionString = alternateConnectionString, ConnectionType = connectionType };
            bool changed;
            lock (_alternateConnections)
            {
                AlternateConnection current;
                _alternateConnections.TryGetValue(dbid, out current);
                changed = !SameConnection(current, wanted);
                if (changed)
                {
                    if (wanted == null)
                        _alternateConnections.Remove(dbid);
                    else
                        _alternateConnections[dbid] = wanted;
                }
            }
            if (changed)
            {
                Common.CentralLogging("PMP " + Common.GetDatabaseIdAsString(dbid) + ": database is now " + (wanted == null ? "the embedded database" : "an alternate " + connectionType + " connection"));
                ReleaseProviderOf(dbid);
            }
        }

        private static bool SameConnection(AlternateConnection a, AlternateConnection b)
        {
            if (a == null || b == null)
                return a == b;
            return a.ConnectionString == b.ConnectionString && a.ConnectionType == b.ConnectionType;
        }

        private static void ReleaseProviderOf(DatabaseIdentity dbid)
        {
            switch (dbid)
            {
                case DatabaseIdentity.A0:
                    ReleaseInstance<APP_A0.A0_PMP>();
                    break;
                case DatabaseIdentity.A1:
                    ReleaseInstance<APP_A1.A1_PMP>();
                    break;
                case DatabaseIdentity.A2:
                    ReleaseInstance<APP_A2.A2_PMP>();
                    break;
            }
        }

        /// <summary>
        /// A new SQL mapper for the database of dbid: the embedded database (App_Data) unless the
        /// slot has an alternate connection. In the embedded database the admin model and the app
        /// slots share one file, so each gets its own table prefix ("Admin_", "A0_", ...); a slot's
        /// own database has no prefix. Callers that use it directly (evolve, validate, schema
        /// creation) own it; providers keep theirs.
        /// </summary>
        public static PersistenceMapperAdo2 GetConfiguredSQLPMapper(DatabaseIdentity dbid)
        {
            if (dbid == DatabaseIdentity.Invalid)
                throw new ArgumentException("No database for DatabaseIdentity.Invalid", nameof(dbid));

            AlternateConnection alternate = null;
            lock (_alternateConnections)
                _alternateConnections.TryGetValue(dbid, out alternate);

            PersistenceMapperAdo2 mapper;
            bool isSlot = dbid != DatabaseIdentity.Admin;
            if (alternate == null)
            {
                var cs = Common.GetConnectionStringToEmbeddedDB();
                mapper = isSlot ? new AppSlotSqlServerCeMapper(dbid, cs) : new PersistenceMapperSqlServerCe(cs);
                mapper.TablePrefix = Common.GetDatabaseIdAsString(dbid) + "_";
            }
            else
            {
                mapper = new AppSlotSqlServerMapper(dbid, alternate.ConnectionString);
                mapper.TablePrefix = "";
            }
            mapper.SyncHandler = new SyncHandler();
            return mapper;
        }

        #endregion
    }

    /// <summary>
    /// The SQL mapper of an app slot in the embedded database; also keeps the slot's master queue
    /// (CommonPMPBaseForAppSlots).
    /// </summary>
    public class AppSlotSqlServerCeMapper : PersistenceMapperSqlServerCe
    {
        public AppSlotSqlServerCeMapper(DatabaseIdentity dbid, string connectionString)
            : base(connectionString)
        {
            DatabaseIdentity = dbid;
        }

        public DatabaseIdentity DatabaseIdentity { get; }

        public override void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            var queue = CommonPMPBaseForAppSlots.StartMasterQueueEntry(this, DatabaseIdentity, datablock);
            base.Update(datablock, precondition, out translationList, out version, out syncVersion, out result);
            CommonPMPBaseForAppSlots.FinishMasterQueueEntry(queue, result, version, translationList);
        }
    }

    /// <summary>
    /// The SQL mapper of an app slot whose ACApplication names its own SQL Server database; also
    /// keeps the slot's master queue (CommonPMPBaseForAppSlots).
    /// </summary>
    public class AppSlotSqlServerMapper : PersistenceMapperSqlServer
    {
        public AppSlotSqlServerMapper(DatabaseIdentity dbid, string connectionString)
            : base(connectionString)
        {
            DatabaseIdentity = dbid;
        }

        public DatabaseIdentity DatabaseIdentity { get; }

        public override void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
        {
            var queue = CommonPMPBaseForAppSlots.StartMasterQueueEntry(this, DatabaseIdentity, datablock);
            base.Update(datablock, precondition, out translationList, out version, out syncVersion, out result);
            CommonPMPBaseForAppSlots.FinishMasterQueueEntry(queue, result, version, translationList);
        }
    }
}
