using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using AppCompleteGeneric.admin;
using AppCompleteGenericCommon;
using Eco.DataRepresentation;
using Eco.Persistence;
using Eco.Persistence.Connection;
using Eco.Services;
using EcoSpaceGenericx;
using DatabaseIdentity = MDriven.MDrivenServer.DatabaseIdentity;

namespace AppCompleteGeneric
{
    /// <summary>
    /// Base of the app slot providers (A0_PMP, A1_PMP, A2_PMP): the type system is the one of the
    /// model currently running in the slot, and the slot's settings (AppSlotSettings) say whether
    /// it is a normal server, a master that keeps a queue of commit blocks for its slaves, or a
    /// slave.
    /// The master queue is the table MDrivenServerSynk of the slot's database: one row per
    /// committed update (Time, CommitBlock = the changes and the values they replaced, modelid =
    /// checksum of the model's type system, VersionId = database version of the update). Slaves
    /// fetch it through GetSyncBlocksFromCursorTime into their own MDrivenServerSynk table
    /// (MDrivenServerSlaveWork), which also has slaveCopyTime and slavemergetime.
    /// </summary>
    public abstract class CommonPMPBaseForAppSlots : CommonPMPBase
    {
        /// <summary>
        /// The most blocks one GetSyncBlocksFromCursorTime call returns.
        /// </summary>
        public const int MaxSyncBlocksPerCall = 100;

        protected CommonPMPBaseForAppSlots()
            : base()
        {
        }

        /// <summary>
        /// The slot's SQL mapper; for a master or a slave its database gets the MDrivenServerSynk
        /// table when it has none.
        /// </summary>
        protected override IPersistenceMapper CreatePersistenceMapper(ITypeSystemService typeSystemService)
        {
            var mapper = base.CreatePersistenceMapper(typeSystemService);
            EnsureSyncTableForSlaveOrMaster(mapper as Eco.Handles.PersistenceMapperDb);
            return mapper;
        }

        public AppSlotSettings GetSlotSettings()
        {
            return AppSlotSettings.GetAppSlotSettings(DatabaseIdentity);
        }

        /// <summary>
        /// The type system of the model that is started and running in this slot (its
        /// ACApplication's current version); throws when the slot runs no model.
        /// </summary>
        protected override ITypeSystemService CreateTypeSystemService()
        {
            var adminspace = AppCompleteAdminEcoSpace.Borrow(true);
            try
            {
                adminspace.Active = true;
                var app = ACApplication.GetStartedAndRunningFromDatabaseIdentity(adminspace, DatabaseIdentity);
                if (app == null || app.CurrentVersion == null)
                    throw new Exception("App slot " + Common.GetDatabaseIdAsString(DatabaseIdentity) + " has no started model");
                var modlr = app.CurrentVersion.ModlrFile;
                var running = RunningModelEcoSpaceBase.Borrow(app.GetCurrentCheckSumstring(), () => modlr, "", Eco.MVC.MapPathService.GetDataDirectory(), null);
                try
                {
                    return running.GetEcoService<ITypeSystemService>();
                }
                finally
                {
                    RunningModelEcoSpaceBase.ReturnEcoSpace(running);
                }
            }
            finally
            {
                AppCompleteAdminEcoSpace.BorrowedReturn(adminspace);
            }
        }

        #region Master queue

        private static bool UsesSyncTable(ServerMode mode)
        {
            return mode == ServerMode.Master || mode == ServerMode.AppSlave || mode == ServerMode.HistorySlave || mode == ServerMode.Historic;
        }

        private void EnsureSyncTableForSlaveOrMaster(Eco.Handles.PersistenceMapperDb mapper)
        {
            if (mapper == null)
                return;
            try
            {
                if (!UsesSyncTable(GetSlotSettings().ServerMode))
                    return;
                var db = mapper.GetDatabaseConnection(false);
                try
                {
                    EnsureSyncTable(db);
                }
                finally
                {
                    mapper.ReturnDatabaseConnection(db);
                }
            }
            catch (Exception x)
            {
                // The database may not exist yet (first deploy); the next provider instance tries
                // again.
                Common.CentralLogging("PMP " + Common.GetDatabaseIdAsString(DatabaseIdentity) + ": could not check the MDrivenServerSynk table", x);
            }
        }

        /// <summary>
        /// Creates MDrivenServerSynk when the database does not have it.
        /// </summary>
        internal static void EnsureSyncTable(IDatabase db)
        {
            var q = db.GetQuery();
            try
            {
                q.AssignSqlText("select count(*) from MDrivenServerSynk where 1=0");
                q.Open();
                q.Close();
                return;
            }
            catch
            {
                // no table yet
            }
            finally
            {
                db.ReleaseQuery(q);
            }
            var create = db.GetExecQuery();
            try
            {
                create.AssignSqlText("create table MDrivenServerSynk (id int identity(1,1) primary key, [time] datetime, CommitBlock image, modelid nvarchar(255), slaveCopyTime datetime, slavemergetime datetime, VersionId int)");
                create.ExecSql();
            }
            finally
            {
                db.ReleaseExecQuery(create);
            }
        }

        /// <summary>
        /// One update on its way into the master queue: the changes and the stored values they
        /// replace, read before the update writes over them.
        /// </summary>
        internal class MasterQueueEntry
        {
            public Eco.Handles.PersistenceMapperDb Mapper;
            public DatabaseIdentity DatabaseIdentity;
            public Datablock Changes;
            public Datablock OldValues;
        }

        /// <summary>
        /// Called by the slot mappers before an update: null unless the slot is a master
        /// (AppSlotSettings.ServerMode == Master) and the update changes something.
        /// </summary>
        internal static MasterQueueEntry StartMasterQueueEntry(Eco.Handles.PersistenceMapperDb mapper, DatabaseIdentity dbid, Datablock changes)
        {
            try
            {
                if (changes == null || changes.Count == 0)
                    return null;
                if (AppSlotSettings.GetAppSlotSettings(dbid).ServerMode != ServerMode.Master)
                    return null;
                var entry = new MasterQueueEntry() { Mapper = mapper, DatabaseIdentity = dbid, Changes = changes, OldValues = new Datablock() };
                var ids = new ObjectIdList(changes.List.Where(oc => oc.ObjectId != null && oc.ObjectId.IsStorageId).Select(oc => oc.ObjectId));
                if (ids.Count > 0)
                {
                    Datablock old;
                    mapper.Fetch(ids, out old, null);
                    if (old != null)
                        entry.OldValues = old;
                }
                return entry;
            }
            catch (Exception x)
            {
                Common.CentralLogging("Master queue: could not prepare the commit block", x);
                return null;
            }
        }

        /// <summary>
        /// Called by the slot mappers after an update: stores the block of a successful update
        /// under the update's version, new objects under the keys the update gave them (so slaves
        /// keep the master's keys). A failure is logged and does not undo the update (slaves
        /// then miss that block, as they would after a queue truncation).
        /// </summary>
        internal static void FinishMasterQueueEntry(MasterQueueEntry entry, UpdateResult result, int version, IdTranslationList translationList)
        {
            if (entry == null || (result != null && !result.Success))
                return;
            try
            {
                if (translationList != null && translationList.Count > 0)
                    foreach (var oc in entry.Changes)
                    {
                        oc.ObjectId = translationList.TranslateToNewId(oc.ObjectId);
                        foreach (var i in oc.AssignedMembers().ToList())
                        {
                            var member = oc.GetMember(i);
                            if (member is SingleAssociationEnd && (member as SingleAssociationEnd).Id != null)
                                (member as SingleAssociationEnd).Id = translationList.TranslateToNewId((member as SingleAssociationEnd).Id);
                            else if (member is MultiAssociationEnd)
                                oc.SetMember(i, new MultiAssociationEnd((member as MultiAssociationEnd).Ids.Select(translationList.TranslateToNewId)));
                        }
                    }
                var settings = AppSlotSettings.GetAppSlotSettings(entry.DatabaseIdentity);
                var pmp = CommonServer.GetPMPInstanceForAppSlot(entry.DatabaseIdentity);
                var tss = pmp == null ? null : pmp.GetTypeSystemService(true);
                string modelId = tss == null ? "" : tss.TypeSystem.CheckSum.ToString();

                var block = new CommitBlockSerielizable() { Changes = entry.Changes, OldValues = entry.OldValues };
                var db = entry.Mapper.GetDatabaseConnection(false);
                try
                {
                    EnsureSyncTable(db);
                    var q = db.GetExecQuery();
                    try
                    {
                        q.AssignSqlText("insert into MDrivenServerSynk (Time,CommitBlock,modelid,VersionId) values (:time,:CommitBlock,:modelid,:VersionId)");
                        var paTime = q.ParamByName("time");
                        paTime.DbType = settings.CESafeDateTimeDBType;
                        paTime.Value = DateTime.UtcNow;
                        var paBlock = q.ParamByName("CommitBlock");
                        paBlock.DbType = DbType.Binary;
                        paBlock.Value = BinarySerializer.Serialize(block);
                        var paModel = q.ParamByName("modelid");
                        paModel.DbType = DbType.String;
                        paModel.Value = modelId;
                        var paVersion = q.ParamByName("VersionId");
                        paVersion.DbType = DbType.Int32;
                        paVersion.Value = version;
                        q.ExecSql();
                    }
                    finally
                    {
                        db.ReleaseExecQuery(q);
                    }
                }
                finally
                {
                    entry.Mapper.ReturnDatabaseConnection(db);
                }
            }
            catch (Exception x)
            {
                Common.CentralLogging("Master queue: could not store the commit block of version " + version, x);
            }
        }

        /// <summary>
        /// For a slave (ServiceAdmin.GetSyncBlocksFromCursorTime): the blocks of the master queue
        /// of appslot ("A0", "A1", "A2") with a VersionId above aCursorVersionId, oldest first, at
        /// most MaxSyncBlocksPerCall; thereAreMoreBlocks tells that more are waiting.
        /// </summary>
        public static void GetSyncBlocksFromCursorTime(string appslot, int aCursorVersionId, out List<MDrivenSyncBlock> blocks, out bool thereAreMoreBlocks)
        {
            blocks = new List<MDrivenSyncBlock>();
            thereAreMoreBlocks = false;

            var dbid = Common.GetDatabaseIdFromString(appslot);
            if (dbid == DatabaseIdentity.Invalid || dbid == DatabaseIdentity.Admin)
                throw new Exception("Not recongnised appSlot - valid is A0,A1,A2");

            var pmdb = CommonServer.GetPMDBForAppSlot(dbid);
            if (pmdb == null)
                return;
            try
            {
                var db = pmdb.RetrieveDatabaseConnection();
                try
                {
                    EnsureSyncTable(db);
                    var q = db.GetQuery();
                    try
                    {
                        q.AssignSqlText("select [time],CommitBlock,modelid,VersionId from MDrivenServerSynk where VersionId > :cursor order by VersionId");
                        var paCursor = q.ParamByName("cursor");
                        paCursor.DbType = DbType.Int32;
                        paCursor.Value = aCursorVersionId;
                        q.Open();
                        while (!q.Eof)
                        {
                            if (blocks.Count == MaxSyncBlocksPerCall)
                            {
                                thereAreMoreBlocks = true;
                                break;
                            }
                            var bytes = q.FieldByName("CommitBlock").Value as byte[];
                            var block = new MDrivenSyncBlock();
                            block.Time = q.FieldByName("time").AsDateTime;
                            block.ModelId = q.FieldByName("modelid").AsString;
                            block.VersionId = q.FieldByName("VersionId").AsInt32;
                            block.CommitBlock = bytes != null && bytes.Length > 0 ? BinarySerializer.Deserialize<CommitBlockSerielizable>(bytes) : null;
                            blocks.Add(block);
                            q.Next();
                        }
                        q.Close();
                    }
                    finally
                    {
                        db.ReleaseQuery(q);
                    }
                }
                finally
                {
                    pmdb.ReturnDatabaseConnection(db);
                }
            }
            finally
            {
                CommonServer.ReturnPMDBForAppSlot(dbid, pmdb);
            }
        }

        #endregion
    }
}
